#!/bin/bash
# Builds ParamsToCSV once, then runs it as a user would, in a temporary folder, on logs it writes.
cd "$(dirname "$0")/.." || exit 1
tmp=$(mktemp -d)
trap 'rm -rf "$tmp"' EXIT
dotnet build ParamsToCSV.csproj -nologo -v q -o "$tmp/app" > "$tmp/build.txt" || { cat "$tmp/build.txt"; exit 1; }
cd "$tmp" || exit 1
pass=0 fail=0

check() { # name, expected, actual
  if [[ $2 == "$3" ]]; then ((pass++)); else ((fail++)); printf 'FAIL %s\nexpected: %s\nactual:   %s\n' "$1" "$2" "$3"; fi
}

run() { # the program's arguments; sets out and code
  rm -f parameters.csv
  out=$("$tmp/app/ParamsToCSV" "$@" 2> /dev/null)
  code=$?
}

log() { # file, then the cs-uri-query of each record
  local file=$1 query
  shift
  printf '%s\n' '#Software: Microsoft Internet Information Services 10.0' '#Fields: date time cs-method cs-uri-stem cs-uri-query sc-status' > "$file"
  for query in "$@"; do echo "2026-12-13 10:00:00 GET /page $query 200" >> "$file"; done
}

# The job: each name with its last value; "-" and parts with no '=' add nothing; a later #Fields
# header moves the column.
log job.log 'id=1&city=New+York' '-'
printf '%s\n' '#Fields: date time cs-uri-query cs-uri-stem' '2026-12-13 10:00:01 id=7&flag /page' >> job.log
run job.log
check "job: stdout" "0 Processing...
Writing output file...
Complete: $tmp/parameters.csv
3 records processed" "$code $out"
check "job: parameters.csv" "id,7
city,New York" "$(cat parameters.csv)"

# CSV fields: a repeated name's joined values, an encoded comma and an encoded double quote are quoted.
log csv.log 'id=2&x=1&x=2&q=a%2Cb+c&%22k%22=v'
run csv.log
check "csv: quoted fields" 'id,2
x,"1,2"
q,"a,b c"
"""k""",v' "$(cat parameters.csv)"

# Error paths: no argument, a path that is not .log or .txt or holds a quote, a missing file.
run
check "no argument" "255 Please provide a log file." "$code ${out%%$'\n'*}"
for path in access.csv "it's.log"; do
  run "$path"
  check "bad path $path" "255 Please provide a valid log file path and filename." "$code ${out%%$'\n'*}"
done
run missing.log
check "missing file" "134 Could not find file '$tmp/missing.log'." "$code $out"

echo "$pass passed, $fail failed"
((fail == 0))
