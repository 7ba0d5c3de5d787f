#!/usr/bin/env bash
# Starts on 127.0.0.1 the servers that the tests use, each from Debian's packages but the last:
#   FTP   pyftpdlib on 2121, user velranor, root folder $ROOT/ftp
#   SFTP  an sshd of its own on 2222 (own host key and config), system user velranor
#   SMTP  aiosmtpd on 2525 with STARTTLS ($ROOT/smtp-cert.pem), messages kept in the Maildir $ROOT/maildir
#   HTTP  the receiving stand-in stubs/http-receiver/receiver.py on 8421, files kept in $ROOT/http
# Run as root (it adds the user velranor and starts sshd). The tests expect ROOT=/tmp/velranor-servers.
set -euo pipefail
ROOT=/tmp/velranor-servers
PASSWORD=velranor-secret
here=$(cd "$(dirname "$0")/.." && pwd)

mkdir -p "$ROOT/ftp" "$ROOT/sftp" "$ROOT/http" /run/sshd
chmod 755 "$ROOT"
id velranor >/dev/null 2>&1 || useradd -M -d "$ROOT/sftp" -s /usr/sbin/nologin velranor
echo "velranor:$PASSWORD" | chpasswd
chown velranor "$ROOT/sftp"

[ -f "$ROOT/ssh_host_ed25519_key" ] || ssh-keygen -q -t ed25519 -N '' -f "$ROOT/ssh_host_ed25519_key"
cat > "$ROOT/sshd_config" <<CONF
Port 2222
ListenAddress 127.0.0.1
HostKey $ROOT/ssh_host_ed25519_key
PidFile $ROOT/sshd.pid
UsePAM yes
PasswordAuthentication yes
KbdInteractiveAuthentication no
PermitRootLogin no
AllowUsers velranor
Subsystem sftp internal-sftp
CONF
[ -f "$ROOT/smtp-cert.pem" ] || openssl req -x509 -newkey rsa:2048 -nodes -days 365 -subj /CN=localhost \
    -addext "subjectAltName=DNS:localhost,IP:127.0.0.1" -keyout "$ROOT/smtp-key.pem" -out "$ROOT/smtp-cert.pem" 2>/dev/null

cd "$ROOT"
up() { (exec 3<>"/dev/tcp/127.0.0.1/$1") 2>/dev/null; }

up 2121 || nohup /usr/bin/python3 -m pyftpdlib -i 127.0.0.1 -p 2121 -w -d "$ROOT/ftp" -u velranor -P "$PASSWORD" > "$ROOT/ftp.log" 2>&1 &
up 2222 || /usr/sbin/sshd -f "$ROOT/sshd_config" -E "$ROOT/sshd.log"
up 2525 || nohup /usr/bin/python3 -m aiosmtpd -n -l 127.0.0.1:2525 --tlscert "$ROOT/smtp-cert.pem" --tlskey "$ROOT/smtp-key.pem" \
    -c aiosmtpd.handlers.Mailbox "$ROOT/maildir" > "$ROOT/smtp.log" 2>&1 &
up 8421 || nohup /usr/bin/python3 "$here/stubs/http-receiver/receiver.py" 127.0.0.1 8421 "$ROOT/http" > "$ROOT/http.log" 2>&1 &

for port in 2121 2222 2525 8421; do
    for _ in $(seq 50); do up "$port" && break; sleep 0.2; done
    up "$port" || { echo "server on port $port did not start" >&2; exit 1; }
done
echo "servers up under $ROOT"
