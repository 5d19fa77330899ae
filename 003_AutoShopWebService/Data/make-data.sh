#!/usr/bin/env bash
# Makes a data folder for the service from the shipped schema: each database is a SQLite file.
# Usage: make-data.sh <folder>
set -euo pipefail
here="$(cd "$(dirname "$0")" && pwd)"
out="$1"
mkdir -p "$out"
for db in Premium AutoShop ShopData W_Orders MgmtData; do
    rm -f "$out/$db.mdb" && sqlite3 "$out/$db.mdb" < "$here/$db.sql"
done
rm -f "$out/MgmtData.arc" && sqlite3 "$out/MgmtData.arc" < "$here/MgmtData.sql"
rm -f "$out/vehicles.dat" && sqlite3 "$out/vehicles.dat" < "$here/vehicles.sql"
rm -f "$out/locality.mdb" && sqlite3 "$out/locality.mdb" < "$here/locality.sql"
mkdir -p "$out/Attachments" "$out/Sys"
cp "$here/autoshop.ini" "$here/DataAccess.ini" "$out/"
