/*
 * Exception for Tower job failures that carries the job id, which is -1 when a launch failed
 * before any id existed.
 */
using System;

namespace Mellania.Local.Devx.Tower
{
    public class TowerJobException : Exception
    {
        public int JobId { get; set; }

        public TowerJobException(int jobId, string message)
            : base(message)
        {
            JobId = jobId;
        }
    }
}
