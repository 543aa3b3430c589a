#!/usr/bin/env bash
# Builds and starts the site (start.sh), then checks every job over HTTP.
cd "$(dirname "$0")/.."
rm -f src/App_Data/Data.xml
t=$(mktemp -d)
./start.sh > "$t/site.log" 2>&1 &
site=$!
trap 'kill $site' EXIT
R=http://localhost:8080 B=http://localhost:8080/Home M=http://localhost:8090
for i in $(seq 90); do curl -sf -o /dev/null $B/page404 && break; sleep 2; done
pass=0 fail=0
check() { # name, text expected, text seen
  if [[ "$3" == *"$2"* ]]; then pass=$((pass + 1)); else fail=$((fail + 1)); echo "FAIL $1: no '$2' in: ${3:0:400}"; fi
}
c() { curl -s -b "$t/jar" -c "$t/jar" "$@"; }
add() { c $B/AddNewUser --data-urlencode "email=$1" -d "username=$2" -d password=pw -d "country=$3" --data-urlencode "company=$4" -d ReturnURL=${5:-$M/shop}; }

check "1 login page sends a visitor to the SSO" "Location: $R/?SSOL=Y&SSO=Y&DPLF=Y" "$(curl -si $R/)"
check "1 SSO round trip after DPLF goes to ReturnURL" "Location: $M/z?SSO=Y&DPLF=Y" "$(curl -si "$R/?DPLF=Y&ReturnURL=$M/z")"
page=$(curl -sL "$R/?Email=ann@example.com")
check "1 login page" 'value="ann@example.com"' "$page"
check "1 forgot links" "href=\"$M/members/?SSO=Y&amp;r=$M/members/\"" "$page"
check "2 token hand-off to ReturnURL" "Location: $M/a?x=1&ct=T1" "$(curl -si "$B/Index?ct=T1&ReturnURL=$M/a?x=1")"
check "2 token hand-off to DefaultDestination" "Location: $M/members/?ct=T1" "$(curl -si "$B/Index?ct=T1")"
check "2 ReturnURL off the member sites" "Location: $M/members/?ct=T1" "$(curl -si "$B/Index?ct=T1&ReturnURL=http://example.com/a")"
check "8 registration page" '<option value="DEU">Germany (+49)</option>' "$(curl -s $B/Register)"
check "9 address structure" '[{"TEXT":"Street and number","VALUE":"address_1"},{"TEXT":"Postcode","VALUE":"postal_code"},{"TEXT":"City","VALUE":"city"}]' "$(curl -s "$B/GetAddressStructures?country=DEU")"
check "9 unknown country" '{"success":false}' "$(curl -s "$B/GetAddressStructures?country=XX")"
check "10 phone structure" '{"TEXT":"9999 9999999","VALUE":"49"}' "$(curl -s "$B/GetCustomerPhoneStructures?country=DEU")"
check "10 unknown country" '{"success":false}' "$(curl -s "$B/GetCustomerPhoneStructures?country=XX")"
check "11 company lookup" '[{"Key":"000000901","Value":"Acme Corporation"},{"Key":"000000902","Value":"Acme Labs"}]' "$(c -d Prefix=acme $B/GetCompany)"
check "12 create account" "{\"success\":true,\"url\":\"$M/shop?SSO=Y&ct=" "$(add ann@example.com ann DEU 'Acme Labs')"
check "12 employer from the lookup" 'RelatedMasterCustomerId="000000902"' "$(cat src/App_Data/Data.xml)"
check "12 email known to the SSO" 'An account already exists' "$(add ann@example.com ann2 DEU)"
check "12 customer with that email" 'An account already exists' "$(add jane.doe@example.com jane USA)"
check "12 username taken in the SSO" '{"success":false}' "$(add bob@example.com ann USA)"
check "12 retry after the SSO refused, ReturnURL off the member sites" "\"url\":\"$M/members/?SSO=Y&ct=" "$(add bob@example.com bob USA '' http://example.com/)"
check "12 second account" '"success":true' "$(add carl@example.com carl USA)"
check "3 username check" '{"success":true}' "$(curl -s "$B/SearchUserByForLogin?username=ann")"
check "3 unknown username" '{"success":false}' "$(curl -s "$B/SearchUserByForLogin?username=nobody")"
check "4 wrong password" '{"success":false}' "$(c $B/Login -d username=ann -d password=bad)"
check "4 empty username" '{"success":false}' "$(c $B/Login -d username= -d password=pw)"
check "4 login asks for consent" '{"success":true,"autologin":false,"gdpr":true,' "$(c $B/Login -d username=ann -d password=pw -d ReturnURL=$M/shop)"
check "5 GDPR consent (rule C: DefaultDestination)" "{\"success\":true,\"gdpr\":true,\"url\":\"$M/members/?SSO=Y&ct=" "$(c $B/SaveGDPR)"
check "4 login with consent on file" "\"autologin\":true,\"gdpr\":true,\"url\":\"$M/members/?SSO=Y&ct=" "$(c $B/Login -d username=ann -d password=pw)"
c $B/Login -d username=carl -d password=pw -d ReturnURL=$M/shop > /dev/null
check "5 GDPR consent (no rule: ReturnURL)" "{\"success\":true,\"gdpr\":false,\"url\":\"$M/shop?SSO=Y&ct=" "$(c $B/SaveGDPR)"
check "4 ReturnURL off the member sites" "\"url\":\"$M/members/?SSO=Y&ct=" "$(c $B/Login -d username=carl -d password=pw -d ReturnURL=http://example.com/)"
check "6 forgot password" '{"success":true,"msg":""}' "$(curl -s "$B/SendResetPasswordToEmail?Email=ann@example.com")"
check "6 unknown address" '{"success":false,"msg":"No account' "$(curl -s "$B/SendResetPasswordToEmail?Email=x@example.com")"
check "7 forgot username" '{"success":true,"msg":""}' "$(curl -s "$B/SendResetUsernameToEmail?Email=ann@example.com")"
check "7 unknown address" '{"success":false,"msg":"No account' "$(curl -s "$B/SendResetUsernameToEmail?Email=x@example.com")"
check "13 logout goes round the SSO" "Location: $B/Logout?SSOL=Y&SSO=Y&DPLF=Y" "$(curl -si $B/Logout)"
check "13 logout page" "[\"$M/members/Logout\"].map" "$(curl -sL "$B/Logout")"
ct=$(c $B/Login -d username=ann -d password=pw | sed 's/.*ct=\([0-9a-f]*\).*/\1/')
check "13 logout with ct" "location = \"$M/bye\"" "$(c "$B/Logout?ct=$ct&ReturnURL=$M/bye")"
check "13 ReturnURL off the member sites" "location = \"$M/\"" "$(curl -s "$B/Logout?SSOL=Y&ReturnURL=http://example.com/")"
check "13 token no longer works" 'HTTP/1.1 500' "$(curl -si "$B/Logout?ct=$ct")"
check "13 session cleared" 'HTTP/1.1 500' "$(c -i $B/SaveGDPR)"
check "14 not-found page" 'Page not found' "$(curl -sL $R/no/such/page)"
check "15 relay refused before sign-in" 'HTTP/1.1 403' "$(curl -si "$B/CreateRequestAsync?strMethodName=x")"
c $B/Login -d username=ann -d password=pw > /dev/null
check "15 exchange relay" '{"success":true}' "$(c "$B/CreateRequestAsync?strMethodName=SearchUserByForLogin%3Fusername%3Dann")"
check "16 error page" '<h1>Error</h1>' "$(curl -s $B/SaveGDPR)"
echo "$pass passed, $fail failed"
[ $fail = 0 ]
