#!/usr/bin/env bash
# Stands in for the app's mail provider: Debian's Dovecot (IMAP, implicit TLS on 127.0.0.1:993) and Postfix
# (SMTP with AUTH, implicit TLS on 127.0.0.1:465, plain on :25) for the domain localhost, TLS with a self-signed
# certificate for localhost made trusted to Mono. Mailboxes: app@localhost/apppass (the app), boss@localhost/bosspass
# (a requester) and guest@localhost/guestpass (a sender not allowed).
# Idempotent: installs what is missing, configures, starts what is not running. Run as root.
set -euo pipefail
export DEBIAN_FRONTEND=noninteractive
if ! command -v postfix >/dev/null || [ ! -x /usr/lib/dovecot/lmtp ] || [ ! -x /usr/lib/dovecot/imap ]; then
  echo "postfix postfix/main_mailer_type select No configuration" | debconf-set-selections
  apt-get install -y -q dovecot-imapd dovecot-lmtpd postfix openssl ca-certificates ca-certificates-mono >/dev/null
fi
CRT=/usr/local/share/ca-certificates/worktime-localhost.crt KEY=/etc/ssl/private/worktime-localhost.key
if [ ! -f "$CRT" ]; then
  openssl req -x509 -newkey rsa:2048 -nodes -days 3650 -subj /CN=localhost -addext subjectAltName=DNS:localhost,IP:127.0.0.1 \
    -keyout "$KEY" -out "$CRT" 2>/dev/null
  chmod 640 "$KEY"
  update-ca-certificates >/dev/null 2>&1 && cert-sync --quiet /etc/ssl/certs/ca-certificates.crt >/dev/null
fi
id vmail >/dev/null 2>&1 || useradd -r -d /var/mail/vhosts -s /usr/sbin/nologin vmail
mkdir -p /var/mail/vhosts && chown vmail:vmail /var/mail/vhosts
printf '%s\n' app@localhost:{PLAIN}apppass boss@localhost:{PLAIN}bosspass guest@localhost:{PLAIN}guestpass > /etc/dovecot/worktime-users
cat > /etc/dovecot/worktime.conf <<EOF
base_dir = /run/dovecot-worktime
protocols = imap lmtp
listen = 127.0.0.1
ssl = required
ssl_cert = <$CRT
ssl_key = <$KEY
auth_mechanisms = plain login
auth_failure_delay = 0
passdb {
  driver = passwd-file
  args = scheme=PLAIN username_format=%u /etc/dovecot/worktime-users
}
userdb {
  driver = static
  args = uid=vmail gid=vmail home=/var/mail/vhosts/%d/%n
}
mail_location = maildir:~/Maildir
namespace inbox {
  inbox = yes
  mailbox Sent {
    special_use = \\Sent
    auto = subscribe
  }
}
log_path = /var/log/dovecot-worktime.log
service imap-login {
  inet_listener imap {
    port = 0
  }
  inet_listener imaps {
    port = 993
    ssl = yes
  }
}
service anvil {
  unix_listener anvil-auth-penalty {
    mode = 0
  }
}
service lmtp {
  unix_listener /var/spool/postfix/private/dovecot-lmtp {
    mode = 0600
    user = postfix
    group = postfix
  }
}
service auth {
  unix_listener /var/spool/postfix/private/auth {
    mode = 0660
    user = postfix
    group = postfix
  }
}
EOF
touch /etc/postfix/main.cf
postconf -e compatibility_level=3.6 myhostname=localhost mydestination= inet_interfaces=127.0.0.1 inet_protocols=ipv4 \
  maillog_file=/var/log/postfix.log virtual_mailbox_domains=localhost virtual_transport=lmtp:unix:private/dovecot-lmtp \
  smtpd_sasl_type=dovecot smtpd_sasl_path=private/auth smtpd_tls_cert_file=$CRT smtpd_tls_key_file=$KEY \
  smtpd_relay_restrictions="permit_sasl_authenticated, reject_unauth_destination"
postconf -M 465/inet="465 inet n - n - - smtpd"
postconf -P 465/inet/smtpd_tls_wrappermode=yes 465/inet/smtpd_sasl_auth_enable=yes
postconf -F '*/*/chroot = n'
[ -f /run/dovecot/master.pid ] && doveadm stop 2>/dev/null || true  # the package's own instance would hold 993
if [ -f /run/dovecot-worktime/master.pid ] && kill -0 "$(cat /run/dovecot-worktime/master.pid)" 2>/dev/null; then
  doveadm -c /etc/dovecot/worktime.conf reload
else
  dovecot -c /etc/dovecot/worktime.conf
fi
if postfix status >/dev/null 2>&1; then postfix reload >/dev/null 2>&1; else postfix start >/dev/null 2>&1; fi
for i in $(seq 50); do (exec 3<>/dev/tcp/127.0.0.1/465 && exec 3<>/dev/tcp/127.0.0.1/993) 2>/dev/null && exit 0; sleep 0.2; done
echo "mail-server: not listening on 465/993" >&2; exit 1
