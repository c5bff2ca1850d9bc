#!/usr/bin/env bash
# Starts the outside servers of the service on 127.0.0.1, as src/App.config names them: PostgreSQL with the
# service's role, database and schema; an SMTP server (aiosmtpd) storing each mail in /tmp/emailservice/maildir;
# a web server and an SFTP server (OpenSSH's sshd, stubs/sshd_config) serving /tmp/emailservice/www.
set -eu
cd "$(dirname "$0")"
run=/tmp/emailservice
mkdir -p $run/maildir/{tmp,new,cur} $run/www $run/queue /run/sshd

pg_ctlcluster 15 main start 2>/dev/null || pg_ctlcluster 15 main status >/dev/null
su postgres -c "psql -qc \"CREATE ROLE emailservice LOGIN PASSWORD 'emailservice'\"" 2>/dev/null || true
su postgres -c "createdb -O emailservice emailservice" 2>/dev/null || true
PGPASSWORD=emailservice PGOPTIONS="-c client_min_messages=warning" psql -q -h 127.0.0.1 -U emailservice -d emailservice -f ../src/Schema.sql

id emailsftp >/dev/null 2>&1 || useradd -M -d $run/www emailsftp
echo emailsftp:emailsftp | chpasswd
[ -f $run/ssh_host_ed25519_key ] || ssh-keygen -q -t ed25519 -N '' -f $run/ssh_host_ed25519_key
[ -f $run/sshd.pid ] && kill "$(cat $run/sshd.pid)" 2>/dev/null || true
pkill -f "aiosmtpd -n -l 127.0.0.1:2525" || true
pkill -f "http.server --bind 127.0.0.1 8081" || true
sleep 1
/usr/sbin/sshd -f "$PWD/sshd_config"
nohup /usr/bin/python3 -m aiosmtpd -n -l 127.0.0.1:2525 -c aiosmtpd.handlers.Mailbox $run/maildir >$run/smtp.log 2>&1 &
nohup /usr/bin/python3 -m http.server --bind 127.0.0.1 8081 --directory $run/www >$run/web.log 2>&1 &
for port in 2222 2525 8081; do
  for try in $(seq 50); do (: </dev/tcp/127.0.0.1/$port) 2>/dev/null && break; sleep 0.2; done
done
