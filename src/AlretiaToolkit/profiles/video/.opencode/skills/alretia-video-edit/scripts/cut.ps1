# Вырезает фрагмент исходника без перекодирования: cut.ps1 -Source in.mp4 -Start 00:00:05 -Length 10 -Output out.mp4
param([Parameter(Mandatory)] [string] $Source, [Parameter(Mandatory)] [string] $Start, [Parameter(Mandatory)] [double] $Length, [Parameter(Mandatory)] [string] $Output)
if (Test-Path $Output) { throw "Файл $Output уже существует." }
ffmpeg -hide_banner -ss $Start -i $Source -t $Length -c copy $Output
