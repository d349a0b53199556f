#!/usr/bin/env bash
# Ersatz (Stand-in) für den Vermittlungsserver: richtet diesen Rechner für ihn ein (als root).
# Beide Namen zeigen auf 127.0.0.1, ein selbst signiertes Zertifikat für beide Namen wird (einmal je
# Rechner, in /etc/elvavik-vermittlung) erzeugt und systemweit als vertrauenswürdig eingetragen.
# Mehrfaches Ausführen ändert nichts.
set -e
for name in turn.vermittlung.example dl.update-portal.example; do
  grep -Eq "^127\.0\.0\.1[[:space:]](.*[[:space:]])?${name//./\\.}([[:space:]]|$)" /etc/hosts \
    || echo "127.0.0.1 $name" >> /etc/hosts
done

z=/etc/elvavik-vermittlung
mkdir -p $z
if [ ! -s $z/vermittlung.crt ] || [ ! -s $z/vermittlung.key ]; then
  openssl req -x509 -newkey ec -pkeyopt ec_paramgen_curve:P-256 -nodes -days 3650 \
    -subj "/CN=turn.vermittlung.example" \
    -addext "subjectAltName=DNS:turn.vermittlung.example,DNS:dl.update-portal.example" \
    -addext "extendedKeyUsage=serverAuth" \
    -keyout $z/vermittlung.key -out $z/vermittlung.crt
fi

cp $z/vermittlung.crt /usr/local/share/ca-certificates/elvavik-vermittlung.crt
update-ca-certificates
