# Rebuilds the performance counter settings from the system's backup store.
Set-Location "$env:windir\System32"
lodctr /R
Set-Location "$env:windir\SysWOW64"
lodctr /R
winmgmt /resyncperf
