#!/bin/sh
# Stand-in network for the finder (see README): namespace asimp-pc (the PC: veth asimp0,
# 198.51.100.1/24) joined to namespace asimp-net (veth asimp1, 198.51.100.2/24), where the
# stand-in stations A, B and C answer on 198.51.100.128/25. asimp-pc's first adapter, veth asimp2,
# is up with no IPv4 address, as a PC's unconfigured port is. The finder broadcasts on every adapter
# that is up, so it runs only inside asimp-pc, never in the host's namespace.
#   stubs/asimp-net.sh up     build nothing; (re)create the namespaces and start the stations
#   stubs/asimp-net.sh down   stop the stations and remove the namespaces (safe to repeat)
here=$(cd "$(dirname "$0")" && pwd)
exe="$here/AsimpStation/bin/Debug/net48/AsimpStation.exe"
pidfile="$here/AsimpStation/bin/stations.pid"
log="$here/AsimpStation/bin/stations.log"

down() {
    if [ -f "$pidfile" ]; then
        kill "$(cat "$pidfile")" 2>/dev/null
        rm -f "$pidfile"
    fi
    ip netns del asimp-pc 2>/dev/null
    ip netns del asimp-net 2>/dev/null
    return 0
}

case "$1" in
up)
    down
    set -e
    ip netns add asimp-pc
    ip netns add asimp-net
    ip link add asimp2 netns asimp-pc type veth peer name asimp3 netns asimp-net
    ip link add asimp0 netns asimp-pc type veth peer name asimp1 netns asimp-net
    ip -n asimp-pc addr add 198.51.100.1/24 broadcast + dev asimp0
    ip -n asimp-pc link set lo up
    ip -n asimp-pc link set asimp0 up
    ip -n asimp-pc link set asimp2 up
    ip -n asimp-net addr add 198.51.100.2/24 broadcast + dev asimp1
    ip -n asimp-net link set lo up
    ip -n asimp-net link set asimp1 up
    ip -n asimp-net link set asimp3 up
    ip -n asimp-net route add local 198.51.100.128/25 dev lo
    ip netns exec asimp-net mono "$exe" \
        "name=A,frame=8F,ip=198.51.100.130,mask=255.255.255.0,gw=198.51.100.1,mac=02-00-5E-10-01-30,serial=A0000130,hw=EIO-216,hwid=216,cfg=Basic,cfgid=1,user=Station A,port=75,dip=0x0024" \
        "name=B,frame=90,ip=198.51.100.131,mask=255.255.255.0,gw=198.51.100.1,mac=02-00-5E-10-01-31,serial=B0000131,hw=EIO-100,hwid=100,cfg=Old,cfgid=2,user=Station B" \
        "name=C,frame=8F,ip=198.51.100.132,mask=255.255.255.0,gw=198.51.100.1,mac=02-00-5E-10-01-32,serial=C0000132,hw=EIO-216,hwid=216,cfg=Basic,cfgid=1,user=Station C,port=75,dip=0x0024,dip2=1" \
        >"$log" 2>&1 &
    echo $! >"$pidfile"
    for i in 1 2 3 4 5 6 7 8 9 10; do
        grep -q ready "$log" 2>/dev/null && exit 0
        sleep 1
    done
    echo "stand-in stations did not start; see $log" >&2
    exit 1
    ;;
down)
    down
    ;;
*)
    echo "usage: $0 up|down" >&2
    exit 2
    ;;
esac
