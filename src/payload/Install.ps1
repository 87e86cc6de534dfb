# Installs the payload for the current user into the folders that Setup.cs uses: the Customer
# folder where ManagerPath() looks, and the optional order file into the titler's own folder.
$ErrorActionPreference = 'Stop'
trap { [Console]::Error.WriteLine($_.Exception.Message); exit 1 }
$local = [Environment]::GetFolderPath('LocalApplicationData', 'Create')
$customer = [IO.Path]::Combine($local, 'DalvoLor', 'Titler', 'Customer')
[IO.Directory]::CreateDirectory($customer) | Out-Null
Copy-Item -Path (Join-Path (Join-Path $PSScriptRoot 'Customer') '*') -Destination $customer -Recurse -Force
$order = Join-Path $PSScriptRoot 'dalvolor-titler.order.json'
if (Test-Path -LiteralPath $order) {
    $data = [IO.Path]::Combine($local, 'DalvoLor', 'dalvolor-titler')
    [IO.Directory]::CreateDirectory($data) | Out-Null
    Copy-Item -LiteralPath $order -Destination $data -Force
}
