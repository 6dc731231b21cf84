# Stand-in for the management web site's end of the pipe DSW_Pipe, which is not in this repo.
# Serves DSW_Pipe once: sends the command it is given in ASCII to the service that connects, then
# prints what comes back until the service closes the pipe.
# .NET on Linux carries a named pipe over the Unix socket <temp>/CoreFxPipe_<name>. Like a Windows
# pipe with one instance, it stops listening once the service is connected, so the service's next
# connection waits for the next server.
param([Parameter(Mandatory = $true)][string] $Command)

$path = Join-Path ([System.IO.Path]::GetTempPath()) 'CoreFxPipe_DSW_Pipe'
Remove-Item -LiteralPath $path -ErrorAction Ignore
$listener = [System.Net.Sockets.Socket]::new([System.Net.Sockets.AddressFamily]::Unix,
    [System.Net.Sockets.SocketType]::Stream, [System.Net.Sockets.ProtocolType]::Unspecified)
try {
    $listener.Bind([System.Net.Sockets.UnixDomainSocketEndPoint]::new($path))
    $listener.Listen(1)
    $pipe = $listener.Accept()
}
finally {
    $listener.Dispose()
    Remove-Item -LiteralPath $path -ErrorAction Ignore
}
try {
    $null = $pipe.Send([System.Text.Encoding]::ASCII.GetBytes($Command))
    $buffer = [byte[]]::new(4096)
    while (($count = $pipe.Receive($buffer)) -gt 0) {
        [System.Text.Encoding]::ASCII.GetString($buffer, 0, $count)
    }
}
finally {
    $pipe.Dispose()
}
