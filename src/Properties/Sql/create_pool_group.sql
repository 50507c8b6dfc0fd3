-- Creates the application pool role in an existing RenmeTo analytics database (in place of
-- create_db). Run without a transaction; each batch runs in the database.
IF DATABASE_PRINCIPAL_ID(N'WSS_Content_Application_Pools') IS NULL
    CREATE ROLE [WSS_Content_Application_Pools] AUTHORIZATION [dbo]
GO
