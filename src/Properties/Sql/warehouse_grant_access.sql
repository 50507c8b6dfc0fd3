-- Lets the application pool role run the warehouse procedures (every procedure in dbo, so
-- procedures dropped and created again by warehouse_procs keep the right). Run in one transaction.
GRANT EXECUTE ON SCHEMA::dbo TO [WSS_Content_Application_Pools]
GO
