#!/usr/bin/env bash
# Prepares the example repository: the SQLite database behind the ODBC data source
# "ReportingPlusExample" (a user DSN in ~/.odbc.ini through libsqliteodbc) and the empty folders.
set -e
cd "$(dirname "$0")"
mkdir -p Documents Scheduler Temp Data
rm -f Data/sales.db
sqlite3 Data/sales.db < sales.sql
printf '[ReportingPlusExample]\nDriver=SQLite3\nDatabase=%s\n' "$PWD/Data/sales.db" > /tmp/ReportingPlusExample.dsn
odbcinst -i -s -h -f /tmp/ReportingPlusExample.dsn
