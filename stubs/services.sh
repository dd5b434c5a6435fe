#!/usr/bin/env bash
# Stand-in for the cloud on this machine: runs COMMAND with local services and stops them after.
#   - a local CA (openssl) with a server certificate for localhost and a client certificate;
#   - moto_server over HTTPS on 127.0.0.1:5443 for the AWS IoT control plane and data plane;
#   - a plain HTTP server on 127.0.0.1:8480 serving the local CA as RootCA.pem (the root CA download);
#   - mosquitto with TLS listeners that require a client certificate from the local CA on
#     127.0.0.1:8883 (MqttPort) and 127.0.0.1:443 (WebSocketPort).
# It exports AWS_ENDPOINT_URL_IOT, an SSL_CERT_FILE that adds the local CA to the system bundle, and
# AWSIOT_ENDPOINT, AWSIOT_CA, AWSIOT_CERT, AWSIOT_KEY, AWSIOT_ROOTCA_URL, AWSIOT_MOTO_LOG, and a
# self-signed client certificate the broker refuses: AWSIOT_UNTRUSTED_CERT, AWSIOT_UNTRUSTED_KEY.
# Usage: stubs/services.sh COMMAND [ARG...]
set -euo pipefail

missing=()
command -v openssl >/dev/null || missing+=(openssl)
command -v mosquitto >/dev/null || missing+=(mosquitto)
[ -f /usr/include/mosquitto.h ] || missing+=(libmosquitto-dev)
command -v make >/dev/null || missing+=(make)
command -v gcc >/dev/null || missing+=(gcc)
if [ ${#missing[@]} -gt 0 ]; then
    apt-get update -qq
    DEBIAN_FRONTEND=noninteractive apt-get install -y -qq "${missing[@]}" >/dev/null
fi
command -v moto_server >/dev/null || { echo "moto_server (Python package moto) is not installed" >&2; exit 1; }

dir=/tmp/awsiot-services
rm -rf "$dir"
mkdir -p "$dir/www"
cd "$dir"
pids=()
stop() {
    for pid in "${pids[@]}"; do kill "$pid" 2>/dev/null || true; done
    wait 2>/dev/null || true
}
trap stop EXIT

openssl req -x509 -newkey rsa:2048 -nodes -days 30 -subj "/CN=AWSIoT local test CA" -keyout ca.key -out ca.pem 2>/dev/null
issue() { # name subject [extensions]
    openssl req -newkey rsa:2048 -nodes -subj "$2" -keyout "$1.key" -out "$1.csr" 2>/dev/null
    openssl x509 -req -in "$1.csr" -CA ca.pem -CAkey ca.key -CAcreateserial -days 30 -out "$1.pem" ${3:+-extfile <(printf '%s' "$3")} 2>/dev/null
}
issue server "/CN=localhost" "subjectAltName=DNS:localhost,IP:127.0.0.1"
issue client "/CN=awsiot-test-client"
openssl req -x509 -newkey rsa:2048 -nodes -days 30 -subj "/CN=untrusted client" -keyout untrusted.key -out untrusted.pem 2>/dev/null
cp ca.pem www/RootCA.pem
cat /etc/ssl/certs/ca-certificates.crt ca.pem > bundle.pem
chmod -R a+rX "$dir"

cat > mosquitto.conf <<CONF
per_listener_settings false
user root
allow_anonymous true
listener 8883 127.0.0.1
cafile $dir/ca.pem
certfile $dir/server.pem
keyfile $dir/server.key
require_certificate true
listener 443 127.0.0.1
cafile $dir/ca.pem
certfile $dir/server.pem
keyfile $dir/server.key
require_certificate true
CONF

moto_server -H 127.0.0.1 -p 5443 --ssl-cert server.pem --ssl-key server.key > moto.log 2>&1 & pids+=($!)
python3 -m http.server 8480 --bind 127.0.0.1 --directory www > http.log 2>&1 & pids+=($!)
mosquitto -c mosquitto.conf > mosquitto.log 2>&1 & pids+=($!)

for port in 5443 8480 8883 443; do
    for _ in $(seq 100); do
        (exec 3<>"/dev/tcp/127.0.0.1/$port") 2>/dev/null && break
        sleep 0.2
    done
done

export AWS_ENDPOINT_URL_IOT=https://localhost:5443
export SSL_CERT_FILE=$dir/bundle.pem
export AWSIOT_ENDPOINT=localhost:5443
export AWSIOT_CA=$dir/ca.pem AWSIOT_CERT=$dir/client.pem AWSIOT_KEY=$dir/client.key
export AWSIOT_UNTRUSTED_CERT=$dir/untrusted.pem AWSIOT_UNTRUSTED_KEY=$dir/untrusted.key
export AWSIOT_ROOTCA_URL=http://127.0.0.1:8480/RootCA.pem
export AWSIOT_MOTO_LOG=$dir/moto.log
cd "$OLDPWD"
"$@"
