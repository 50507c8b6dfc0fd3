# Provider and consumer sites, features, imports and the timer job. Make the zip first (README).
New-SPSite -Url http://localhost:8080/sites/help
New-SPSite -Url http://localhost:8080/sites/team
Set-RenmeToHelpProviderSite -Identity http://localhost:8080/sites/help
Set-RenmeToHelpProviderSite -Identity http://localhost:8080/sites/help
Get-RenmeToHelpProviderSite
Import-RenmeToHelpItems -HelpProviderSite http://localhost:8080/sites/help -InputFile example/content/RenmeToHelpItems.xml -Verbose
Import-RenmeToHelpItems -HelpProviderSite http://localhost:8080/sites/help -InputFile README.md
Import-RenmeToContent -ContentSite http://localhost:8080/sites/help -InputFile /tmp/renmeto-content.zip -HelpProviderSite http://localhost:8080/sites/help -Locale 1033 -Default -OverwriteRibbonDetails -Verbose
Import-RenmeToContent -ContentSite http://localhost:8080/sites/help -InputFile README.md
Enable-SPFeature -Identity ZentaRel.RenmeTo.HelpConsumer -Url http://localhost:8080/sites/team
Reset-RenmeToHelpConsumerSite -Site http://localhost:8080/sites/team
Reset-RenmeToHelpProviderSite -Site http://localhost:8080/sites/help
Set-RenmeToHelpProviderHubSite -FarmHubSite http://localhost:8080/sites/help
Start-SPTimerJob -Identity job-renmeto-analytics
Disable-SPFeature -Identity ZentaRel.RenmeTo.HelpConsumer -Url http://localhost:8080/sites/team
Disable-SPFeature -Identity ZentaRel.RenmeTo.CentralAdmin
Start-SPTimerJob -Identity job-renmeto-analytics
Get-SPTimerJob
Get-SPFeature
Get-SPFeature -Site http://localhost:8080/sites/team
Get-SPWeb http://localhost:8080/sites/help
Get-SPWeb http://localhost:8080/sites/team
Get-SPFarm
