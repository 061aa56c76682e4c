@echo off
:: STAND-IN strategy of the zapret package seed (stubs/zapret), in the package's batch format.
:: VMMonitorZapret.exe reads only the winws.exe line; bin\winws.exe here is a stand-in that changes no traffic.
chcp 65001 > nul
cd /d "%~dp0"
set "BIN=%~dp0bin\"
set "LISTS=%~dp0lists\"

start "zapret: %~n0" /min "%BIN%winws.exe" --wf-tcp=80,443,%GameFilter% --wf-udp=443,%GameFilter% ^
--filter-tcp=443 --hostlist="%LISTS%list-general.txt" --dpi-desync=split --new ^
--filter-udp=443 --hostlist="%LISTS%list-general.txt" --dpi-desync=fake
