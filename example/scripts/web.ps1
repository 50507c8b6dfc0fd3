# A help provider site with items and a consumer site that reads them through the farm hub (start with --port 8080).
New-SPSite -Url http://localhost:8080/sites/help
New-SPSite -Url http://localhost:8080/sites/team
Set-RenmeToHelpProviderSite -Identity http://localhost:8080/sites/help
Import-RenmeToHelpItems -HelpProviderSite http://localhost:8080/sites/help -InputFile example/content/WebHelpItems.xml
Set-RenmeToHelpProviderHubSite -FarmHubSite http://localhost:8080/sites/help
Enable-SPFeature -Identity ZentaRel.RenmeTo.HelpConsumer -Url http://localhost:8080/sites/team
Get-SPWeb http://localhost:8080/sites/help
