#!/bin/bash
# Brings up Debian's real OpenSSH server on 127.0.0.1:2222 for the tests and the example, and leaves it running.
set -e
dir=/tmp/privora-sftp
if ! command -v mono >/dev/null || [ ! -x /usr/sbin/sshd ]; then
	apt-get update
	DEBIAN_FRONTEND=noninteractive apt-get install -y mono-complete openssh-server
fi
[ -f $dir/sshd.pid ] && kill -0 "$(cat $dir/sshd.pid)" 2>/dev/null && exit 0
mkdir -p $dir /run/sshd
id privora >/dev/null 2>&1 || useradd -m privora
echo privora:privora-pass | chpasswd
[ -f $dir/host_key ] || ssh-keygen -q -t ed25519 -N '' -f $dir/host_key
[ -f $dir/client_key ] || ssh-keygen -q -t rsa -N privora-key -f $dir/client_key
install -d -o privora -m 700 /home/privora/.ssh
install -o privora -m 600 $dir/client_key.pub /home/privora/.ssh/authorized_keys
ssh-keygen -lf $dir/host_key.pub | awk '{ sub("SHA256:", "", $2); print "ssh-ed25519 255 " $2 }' > $dir/fingerprint
/usr/sbin/sshd -f /dev/null -o ListenAddress=127.0.0.1 -o Port=2222 -o HostKey=$dir/host_key -o PidFile=$dir/sshd.pid \
	-o UsePAM=no -o PasswordAuthentication=yes -o "Subsystem sftp internal-sftp"
