#!/usr/bin/env bash
# Starts what the tests and the example need: RabbitMQ (Debian's rabbitmq-server) and the terminal server stand-in.
set -e
cd "$(dirname "$0")/.."

wait_for()
{
    for i in $(seq 60)
    do
        "$@" > /dev/null 2>&1 && return 0
        sleep 1
    done
    echo "no answer in 60 s from: $* (the stand-in logs to stubs/TerminalServer.log)" >&2
    return 1
}

if ! command -v rabbitmq-server > /dev/null
then
    apt-get update
    DEBIAN_FRONTEND=noninteractive apt-get install -y rabbitmq-server
fi
if ! rabbitmqctl -q status > /dev/null 2>&1
then
    rabbitmq-server -detached < /dev/null > /dev/null 2>&1
fi
wait_for rabbitmqctl -q await_startup
if ! curl -s -o /dev/null http://127.0.0.1:5341/
then
    dotnet build -v q stubs/TerminalServer
    nohup dotnet run --no-build --project stubs/TerminalServer < /dev/null > stubs/TerminalServer.log 2>&1 &
fi
wait_for curl -s -o /dev/null http://127.0.0.1:5341/
