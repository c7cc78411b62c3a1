#!/usr/bin/env bash
# Stand-in for the FTP server that the app sends reports to (App.FTPaddress = localhost:2121): Debian's
# python3-pyftpdlib on localhost with one user and its folder. Idempotent: installs the package if missing,
# makes the folder, starts the server unless it is already listening.
set -eu
port=2121 user=worktime pass=worktime
dir=/tmp/worktime-ftp
up() { (exec 3<>"/dev/tcp/127.0.0.1/$port") 2>/dev/null; }
/usr/bin/python3 -c 'import pyftpdlib' 2>/dev/null ||
  { apt-get update -q && DEBIAN_FRONTEND=noninteractive apt-get install -y -q python3-pyftpdlib; } >&2
mkdir -p "$dir"
up && exit 0
setsid nohup /usr/bin/python3 -m pyftpdlib -i 127.0.0.1 -p "$port" -w -d "$dir" -u "$user" -P "$pass" \
  >"$dir.log" 2>&1 </dev/null &
for _ in $(seq 50); do up && exit 0; sleep 0.1; done
echo "ftp-server: not listening on $port, see $dir.log" >&2
exit 1
