#!/usr/bin/env bash
# Starts what the tests and the example need: RabbitMQ (Debian's rabbitmq-server) and the terminal server stand-in.
set -e
cd "$(dirname "$0")/.."
if ! command -v rabbitmq-server > /dev/null
then
    apt-get update
    DEBIAN_FRONTEND=noninteractive apt-get install -y rabbitmq-server
fi
if ! rabbitmqctl -q status > /dev/null 2>&1
then
    rabbitmq-server -detached < /dev/null > /dev/null 2>&1
fi
rabbitmqctl -q await_startup --timeout 120
if ! curl -s -o /dev/null http://127.0.0.1:5341/
then
    dotnet build -v q stubs/TerminalServer
    nohup dotnet run --no-build --project stubs/TerminalServer < /dev/null > stubs/TerminalServer.log 2>&1 &
fi
for i in $(seq 60)
do
    curl -s -o /dev/null http://127.0.0.1:5341/ && exit 0
    sleep 1
done
echo "the terminal server stand-in did not answer: see stubs/TerminalServer.log" >&2
exit 1
