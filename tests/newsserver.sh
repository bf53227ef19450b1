#!/usr/bin/env bash
# Installs (when missing), sets up and starts Debian's INN2 news server on port 119 for the tests:
# reader login test/test, group alt.binaries.test. Run as root; safe to run again.
set -e
if [ ! -x /usr/lib/news/bin/innd ]; then
    apt-get update
    # Its post-install step fails until inn.conf names a domain; dpkg --configure -a completes it below
    DEBIAN_FRONTEND=noninteractive apt-get install -y inn2 || true
fi
sed -i 's/^#domain:.*/domain: localdomain/; s/^pathhost:.*/pathhost: localhost/' /etc/news/inn.conf
dpkg --configure -a
# localhost reads instead of feeding
sed -i 's/hostname: *"localhost, 127.0.0.1, ::1"/hostname: "ME"/' /etc/news/incoming.conf
cat > /etc/news/readers.conf <<'CONF'
auth "users" {
    hosts: "*"
    auth: "ckpasswd -f /etc/news/newsusers"
}
access "users" {
    users: "*"
    newsgroups: "*"
    access: RPA
}
CONF
echo "test:$(openssl passwd -6 test)" > /etc/news/newsusers
chown news:news /etc/news/newsusers
ctlinnd mode >/dev/null 2>&1 || /etc/init.d/inn2 start
for i in $(seq 60); do
    ctlinnd mode >/dev/null 2>&1 && break
    sleep 1
done
ctlinnd reload incoming.conf newsserver.sh
ctlinnd newgroup alt.binaries.test >/dev/null 2>&1 || true
echo "News server ready on localhost:119"
