# InfraPilot serial console: COM port at the given baud rate, 8N1, no flow control; Ctrl+] closes.
param([Parameter(Mandatory)][string]$ComPort, [Parameter(Mandatory)][int]$Baud)
$port = New-Object System.IO.Ports.SerialPort $ComPort, $Baud, ([System.IO.Ports.Parity]::None), 8, ([System.IO.Ports.StopBits]::One)
$port.Handshake = [System.IO.Ports.Handshake]::None
$port.Open()
$keys = @{ UpArrow = 'A'; DownArrow = 'B'; RightArrow = 'C'; LeftArrow = 'D' }
[Console]::TreatControlCAsInput = $true
$Host.UI.RawUI.WindowTitle = "InfraPilot – $ComPort $Baud 8N1 (Ctrl+] zamyka)"
Write-Host "Połączono: $ComPort, $Baud 8N1. Ctrl+] zamyka." -ForegroundColor Cyan
try {
  while ($true) {
    if ($port.BytesToRead -gt 0) { [Console]::Write($port.ReadExisting()) }
    if (-not [Console]::KeyAvailable) { Start-Sleep -Milliseconds 15; continue }
    $k = [Console]::ReadKey($true)
    if ($k.KeyChar -eq [char]29 -or ($k.Key -eq 'Oem6' -and ($k.Modifiers -band [ConsoleModifiers]::Control))) { break }
    if ($keys.ContainsKey("$($k.Key)")) { $port.Write([char]27 + '[' + $keys["$($k.Key)"]) }
    elseif ($k.KeyChar -ne [char]0) { $port.Write([string]$k.KeyChar) }
  }
} finally { $port.Close(); [Console]::TreatControlCAsInput = $false }
