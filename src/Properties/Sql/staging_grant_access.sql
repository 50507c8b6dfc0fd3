-- Lets the application pool role run the staging procedures (every procedure in dbo, so
-- procedures dropped and created again by staging_procs keep the right). Run in one transaction.
GRANT EXECUTE ON SCHEMA::dbo TO [WSS_Content_Application_Pools]
GO
