# The settings cmdlets on a new farm (the solution is deployed when the start creates the farm).
New-SPSite -Url http://localhost:8080/sites/help
Get-RenmeToSettings
Set-RenmeToSettings -DisableSanitization $true -DisablePreview $false
Get-RenmeToSettings
Set-RenmeToLicenseKey -LicenseKey not-a-key
Get-RenmeToDefaultInlineHelpState
Set-RenmeToDefaultInlineHelpState -State On
Get-RenmeToHelpTabLabel -LCID 1031
Set-RenmeToHelpTabLabel -Label Hilfe -Description "Hilfe zur Seite" -LCID 1031
Set-RenmeToHelpTabLabel -ClearAll
Set-RenmeToHelpTabLabel -Label Hilfe
Get-RenmeToHelpProviderSite
