# Stand-in for Compatibility/Admin.ps1, the older PowerShell edition of InfraPilot: a whole Windows program, not
# rebuilt here. Bridge runs the part after the marker line through powershell.exe; the powershell.exe stand-in
# (stubs/windows/System32/WindowsPowerShell/v1.0/powershell.exe) runs the engine stand-in of stubs/engine instead.
# ./run copies this file beside the built InfraPilot.exe.
# TKLM_POWERSHELL
Write-Host 'Starsza wersja InfraPilot (PowerShell) nie jest dostępna w tym środowisku.'
