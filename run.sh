#!/usr/bin/env bash
# ./run.sh test: installs what is needed, builds, and runs the tests.
# ./run.sh start: starts WebX with MariaDB and the stand-ins of stubs/ (README).
set -e
cd "$(dirname "$0")"
run=$PWD/.run bin=$PWD/src/bin/Debug/net48
mkdir -p "$run"

command -v mono mcs xvfb-run openbox socat mariadbd gcc >/dev/null && /usr/bin/python3 -c 'import pymodbus, serial_asyncio' 2>/dev/null || {
  apt-get update -qq
  DEBIAN_FRONTEND=noninteractive apt-get install -y -qq mono-complete xvfb openbox mariadb-server python3-pymodbus python3-serial-asyncio socat gcc >/dev/null
}

dotnet build src/WebX.csproj -v q -nologo
gcc -shared -fPIC -O2 -o "$bin/libkernel32.so" stubs/kernel32.c
gcc -shared -fPIC -O2 -o "$bin/libptyshim.so" stubs/ptyshim.c -ldl
mcs -nologo -out:"$run/upgrade.exe" stubs/upgrade.cs

# MariaDB in a folder of its own, on 127.0.0.1:3306, with the password of mySql.cs's connection string
db=$run/db sql="mariadb --socket=$run/db/sock -uroot -p<password>"
if ! mariadb-admin --socket="$db/sock" -uroot -p'<password>' ping >/dev/null 2>&1; then
  fresh=$([ -d "$db/data" ] || echo 1)
  [ -z "$fresh" ] || mariadb-install-db --datadir="$db/data" --user=root --auth-root-authentication-method=normal >/dev/null
  (mariadbd --datadir="$db/data" --socket="$db/sock" --port=3306 --bind-address=127.0.0.1 --user=root \
    --pid-file="$db/pid" --log-error="$db/error.log" &)
  until mariadb-admin --socket="$db/sock" ping >/dev/null 2>&1 || mariadb-admin --socket="$db/sock" -uroot -p'<password>' ping >/dev/null 2>&1; do sleep 0.5; done
  [ -z "$fresh" ] || mariadb --socket="$db/sock" -uroot -e "ALTER USER root@localhost IDENTIFIED BY '<password>'"
fi
$sql < src/yun.sql

if [ "$1" = test ]; then
  # a desktop with a window manager (the window's minimized state is the window manager's), and a registry of the tests' own
  MONO_REGISTRY_PATH=$run/registry xvfb-run -a sh -c 'openbox >/dev/null 2>&1 & sleep 1; dotnet test tests/WebX.Tests.csproj -nologo'
  exit
fi

# start: sample rows, the device stand-ins (TCP on port 5020, RTU on a pty pair), the update-server stand-in
trap 'kill $(jobs -p) 2>/dev/null' EXIT
sed "s|@RUN@|$run|g" stubs/sample.sql | $sql yun
socat pty,raw,echo=0,link="$run/ttySlave" pty,raw,echo=0,link="$run/ttyWebX" &
sleep 1
/usr/bin/python3 stubs/modbus_slave.py tcp 5020 '{"1": {"co": [1], "hr": [250, 1, 4464, 0, 18497, 26725, 27756, 28416]}}' &
/usr/bin/python3 stubs/modbus_slave.py rtu "$run/ttySlave" '{"1": {"hr": [11]}, "2": {"hr": [22]}}' &
mkdir -p "$run/updates/pcTools/WebX" "$run/app"
printf '[VERSION]\nAppVerCode=1\nUpgradeVerCode=1\nUpgradeVerName=1.0\n' > "$run/updates/pcTools/WebX/config.ini"
/usr/bin/python3 stubs/update_server.py 8780 "$run/updates" &
cd "$run/app"
MONO_IOMAP=all LD_PRELOAD="$bin/libptyshim.so" http_proxy=http://127.0.0.1:8780 mono "$bin/WebX.exe"
