#!/usr/bin/env bash
# Installs what the program and its tests need where it is missing (Mono, PostgreSQL, Dovecot),
# then starts PostgreSQL and the project's own Dovecot on 127.0.0.1. Safe to run again.
set -euo pipefail

missing=""
for package in mono-complete postgresql dovecot-imapd dovecot-pop3d; do
    dpkg -s "$package" >/dev/null 2>&1 || missing="$missing $package"
done
if [ -n "$missing" ]; then
    apt-get update -qq
    DEBIAN_FRONTEND=noninteractive apt-get install -y -qq $missing >/dev/null
fi

# PostgreSQL: Debian's cluster on 127.0.0.1:5432, with the role and the databases of App.config
# (emailcapture) and of the tests (emailcapture_test).
version=$(ls /usr/lib/postgresql | sort -n | tail -1)
pg_lsclusters -h | grep -q . || pg_createcluster "$version" main >/dev/null
cluster=$(pg_lsclusters -h | head -1 | awk '{print $1" "$2}')
pg_ctlcluster $cluster status >/dev/null 2>&1 || pg_ctlcluster $cluster start
sql() { su postgres -c "psql -qtAc \"$1\""; }
[ "$(sql "SELECT 1 FROM pg_roles WHERE rolname = 'emailcapture'")" = 1 ] ||
    sql "CREATE ROLE emailcapture LOGIN PASSWORD 'emailcapture'"
for database in emailcapture emailcapture_test; do
    [ "$(sql "SELECT 1 FROM pg_database WHERE datname = '$database'")" = 1 ] ||
        su postgres -c "createdb -O emailcapture $database"
done

# Dovecot: IMAP on 127.0.0.1:10143 and POP3 on 127.0.0.1:10110, plain text, two mail users
# (capture1 and capture2, password "secret") with INBOX and Sent, whose mail lies under
# /var/lib/emailcapture/mail.
mkdir -p /etc/emailcapture /var/lib/emailcapture/mail
chown dovecot:dovecot /var/lib/emailcapture/mail
printf 'capture1:{PLAIN}secret\ncapture2:{PLAIN}secret\n' > /etc/emailcapture/dovecot-users
cat > /etc/emailcapture/dovecot.conf <<'CONF'
protocols = imap pop3
listen = 127.0.0.1
base_dir = /run/emailcapture-dovecot
log_path = /var/log/emailcapture-dovecot.log
ssl = no
disable_plaintext_auth = no
auth_mechanisms = plain login
default_login_user = dovenull
default_internal_user = dovecot
first_valid_uid = 1
mail_location = maildir:/var/lib/emailcapture/mail/%u
passdb {
  driver = passwd-file
  args = /etc/emailcapture/dovecot-users
}
userdb {
  driver = static
  args = uid=dovecot gid=dovecot home=/var/lib/emailcapture/mail/%u
}
namespace inbox {
  inbox = yes
  mailbox Sent {
    auto = create
    special_use = \Sent
  }
}
protocol imap {
  mail_max_userip_connections = 100
}
service imap-login {
  inet_listener imap {
    port = 10143
  }
  inet_listener imaps {
    port = 0
  }
}
service pop3-login {
  inet_listener pop3 {
    port = 10110
  }
  inet_listener pop3s {
    port = 0
  }
}
CONF
if (exec 3<>/dev/tcp/127.0.0.1/10143) 2>/dev/null; then
    doveadm -c /etc/emailcapture/dovecot.conf reload
else
    dovecot -c /etc/emailcapture/dovecot.conf
    for _ in $(seq 50); do
        (exec 3<>/dev/tcp/127.0.0.1/10143) 2>/dev/null && break
        sleep 0.2
    done
fi
