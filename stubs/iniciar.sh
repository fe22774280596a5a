#!/usr/bin/env bash
# Sobe o que os workers precisam nesta máquina: o RabbitMQ real (rabbitmq-server do Debian, instalado
# onde falta), depois compila a solução e sobe em segundo plano os stand-ins de SQL Server (porta 1433)
# e de web service (porta 8089). Com --rabbitmq, só o broker (o que os testes precisam).
set -e
cd "$(dirname "$0")/.."
if ! command -v rabbitmq-server >/dev/null; then
    apt-get update
    DEBIAN_FRONTEND=noninteractive apt-get install -y rabbitmq-server
fi
if ! rabbitmqctl -q status >/dev/null 2>&1; then
    rabbitmq-server -detached
    for i in $(seq 60); do rabbitmqctl -q await_startup >/dev/null 2>&1 && break; sleep 1; done
fi
rabbitmqctl -q await_startup
echo "RabbitMQ em localhost:5672 (guest/guest)"
[ "$1" = "--rabbitmq" ] && exit 0

dotnet build Worker.slnx
mkdir -p stubs/run
nohup dotnet stubs/SqlServer/bin/Debug/net10.0/SqlServerStub.dll 1433 stubs/run/data > stubs/run/sqlserver.log 2>&1 &
nohup dotnet stubs/WebService/bin/Debug/net10.0/WebServiceStub.dll 8089 > stubs/run/webservice.log 2>&1 &
echo "SQL Server stand-in em 127.0.0.1,1433: log em stubs/run/sqlserver.log, bancos (SQLite) em stubs/run/data/"
echo "Web service stand-in em http://127.0.0.1:8089/ws/: log em stubs/run/webservice.log"
