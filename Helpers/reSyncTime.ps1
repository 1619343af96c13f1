# Forces Windows Time to resynchronise the system clock with its time source.
Start-Service w32time -ErrorAction SilentlyContinue
w32tm /resync /force
