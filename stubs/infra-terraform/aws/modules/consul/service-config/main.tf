# Placeholder for the infra-terraform shared module aws/modules/consul/service-config, which can't be had here.
# Part 1's build copies stubs/infra-terraform into `terraform/` beside Mellania.Local.Devx.dll; ConsulConfig copies
# that folder into <CodePath>/.consul-tmp/terraform. This module declares nothing.
