:: Stand-in for one of the engine's strategy files, in the plainest form that
:: Strategies.ExtractArgs reads; the real engine ships its own.
@echo off
set "BIN=%~dp0bin\"
set "LISTS=%~dp0lists\"
set "LUA=%~dp0lua\"
set "GameFilter=1024-65535"

start "CALVONO: %~n0" /min "%BIN%winws2.exe" --wf-tcp=80,443,%GameFilter% --wf-udp=443,%GameFilter% %YoutubeWSOptions% ^
--filter-udp=443 --hostlist="%LISTS%list-general.txt" --payload=quic_initial --lua-desync=fake:repeats=11 --new ^
%YoutubeWSProfile% ^
--filter-tcp=80,443 --hostlist="%LISTS%list-general.txt" --payload=tls_client_hello --lua-desync=fakedsplit:pos=1 --new ^
--filter-l3=ipv4 --filter-tcp=%GameFilter% --filter-udp=%GameFilter% --ipset="%LISTS%ipset-all.txt" --payload=all --lua-desync=fake:repeats=6
