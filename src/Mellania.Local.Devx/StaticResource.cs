/*
 * Fixed connection settings kept as constants: a Consul address, a container name, a Redis host
 * and its port.
 */
namespace Mellania.Local.Devx
{
    public class StaticResource
    {
        public const string DefaultConsulUrl = "http://127.0.0.1:8500";
        public const string ConsulContainerName = "consul-server1";
        public const string RedisDevHostName = "redis-dev.cache.example";
        public const int RedisPortNumber = 6379;
    }
}
