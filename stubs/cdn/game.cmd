@echo off
rem Stand-in game: not the real game. It shows the folder it runs in and waits.
echo Stand-in game running in %CD%
pause
