#!/bin/bash
# bash run.sh test  - sets up, builds and runs the tests.
# bash run.sh start - serves the back end on http://127.0.0.1:5080.
# Both first start the stand-in for the sign-in service and Microsoft Graph (stubs/) on https://127.0.0.1:5443,
# with a self-signed certificate that only the back end's and the tests' process trust.
set -e
cd "$(dirname "$0")"
bash setup.sh
dotnet build stubs

mkdir -p .run
openssl req -x509 -newkey rsa:2048 -nodes -days 2 -subj /CN=localhost -addext "subjectAltName=DNS:localhost,IP:127.0.0.1" \
    -keyout .run/stub.key -out .run/stub.crt 2>/dev/null
cat /etc/ssl/certs/ca-certificates.crt .run/stub.crt > .run/ca-bundle.crt

ASPNETCORE_URLS=https://127.0.0.1:5443 Kestrel__Certificates__Default__Path=$PWD/.run/stub.crt \
    Kestrel__Certificates__Default__KeyPath=$PWD/.run/stub.key dotnet stubs/bin/Debug/net10.0/GraphStub.dll stubs/users.json > .run/stub.log 2>&1 &
STUB=$!
trap 'kill $STUB' EXIT
for i in $(seq 60); do curl -sf --cacert .run/stub.crt https://127.0.0.1:5443/v1.0/users >/dev/null && break; sleep 0.5; done

export SSL_CERT_FILE=$PWD/.run/ca-bundle.crt AzureAd__Instance=https://127.0.0.1:5443/ Graph__BaseUrl=https://127.0.0.1:5443/v1.0
case "$1" in
    test) dotnet test tests ;;
    start) dotnet run --project src --urls http://127.0.0.1:5080 ;;
    *) echo "usage: bash run.sh test|start" >&2; exit 2 ;;
esac
