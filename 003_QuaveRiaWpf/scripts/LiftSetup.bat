@echo off
rem Installs an update that the application has downloaded, after the application has closed.
rem %1 is the installer's folder (quoted), %2 the installer's file name.
timeout /t 2 /nobreak >nul
start "" /d "%~1" "%~1\%~2"
