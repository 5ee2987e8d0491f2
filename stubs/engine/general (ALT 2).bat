:: Stand-in for one of the engine's strategy files, in the plainest form that
:: Strategies.ExtractArgs reads; the real engine ships its own.
@echo off
set "BIN=%~dp0bin\"
set "LISTS=%~dp0lists\"
set "LUA=%~dp0lua\"
set "GameFilter=1024-65535"
set "GameFilterTCP=%GameFilter%"
set "GameFilterUDP=%GameFilter%"

start "CALVONO: %~n0" /min "%BIN%winws2.exe" --wf-tcp=80,443,%GameFilterTCP% --wf-udp=443,%GameFilterUDP% %YoutubeWSOptions% ^
%YoutubeWSProfile% ^
--filter-tcp=80,443 --hostlist="%LISTS%list-general.txt" --payload=tls_client_hello --lua-desync=multidisorder:pos=midsld --new ^
--filter-udp=%GameFilterUDP% --ipset="%LISTS%ipset-all.txt" --payload=all --lua-desync=fake:repeats=8
