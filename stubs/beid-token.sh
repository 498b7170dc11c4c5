#!/bin/sh
# Stands in for a Belgian eID card in its reader, with the eID middleware's PKCS#11 module:
# makes a SoftHSM2 token holding the card's public data objects, labelled as the reader reads them.
# Usage: beid-token.sh DIR LABEL=VALUE...   (VALUE @PATH takes the bytes of that file; with no
# LABEL=VALUE the reader is left without a card)
# Labels read: firstnames surname card_number address_street_and_number address_zip
# address_municipality DATA_FILE ADDRESS_FILE PHOTO_FILE
# Then run the program with SOFTHSM2_CONF=DIR/softhsm2.conf and LD_LIBRARY_PATH=DIR/lib, where
# DIR/lib/beidpkcs11.dll links to SoftHSM2's module. Needs Debian's softhsm2 and opensc.
set -e
dir=$(mkdir -p "$1" && cd "$1" && pwd); shift
module=/usr/lib/softhsm/libsofthsm2.so
mkdir -p "$dir/tokens" "$dir/lib"
printf 'directories.tokendir = %s/tokens\nobjectstore.backend = file\nlog.level = ERROR\n' "$dir" > "$dir/softhsm2.conf"
ln -sf "$module" "$dir/lib/beidpkcs11.dll"
export SOFTHSM2_CONF="$dir/softhsm2.conf"
[ $# -eq 0 ] || softhsm2-util --init-token --free --label BELPIC --so-pin 000000 --pin 1234 > /dev/null
for pair in "$@"; do
  label=${pair%%=*}; value=${pair#*=}
  case "$value" in
    @*) cp "${value#@}" "$dir/value" ;;
    *) printf '%s' "$value" > "$dir/value" ;;
  esac
  # pkcs11-tool stores only the first 5000 bytes of a data object.
  if [ "$(wc -c < "$dir/value")" -gt 5000 ]; then
    echo "beid-token.sh: $label is over the 5000-byte limit of a data object" >&2; exit 1
  fi
  pkcs11-tool --module "$module" --token-label BELPIC --login --pin 1234 \
    --write-object "$dir/value" --type data --label "$label" > /dev/null
done
rm -f "$dir/value"
