#!/usr/bin/env bash
# Makes a data folder for the service from the shipped schema: each database is a SQLite file.
# Usage: make-data.sh <folder>
set -euo pipefail
here="$(cd "$(dirname "$0")" && pwd)"
out="$1"
mkdir -p "$out"
# database <file> <schema>: a new SQLite file from Data/<schema>.sql
database() { rm -f "$out/$1" && sqlite3 "$out/$1" < "$here/$2.sql"; }
for db in Premium AutoShop ShopData W_Orders MgmtData locality; do
    database "$db.mdb" "$db"
done
database MgmtData.arc MgmtData
database vehicles.dat vehicles
mkdir -p "$out/Attachments" "$out/Sys"
cp "$here/autoshop.ini" "$here/DataAccess.ini" "$out/"
