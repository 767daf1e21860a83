#!/usr/bin/env bash
# Installs with apt-get what the build, the tests and the start need on a new machine:
# Mono with its class libraries and Mono.Data.Sqlite, Xvfb and xauth for the windows, gcc for stubs/LanteroUtils.
set -euo pipefail
export DEBIAN_FRONTEND=noninteractive
apt-get update -qq
apt-get install -y -qq mono-complete libmono-sqlite4.0-cil xvfb xauth gcc > /dev/null
