-- Creates a RenmeTo analytics database (staging or warehouse) and its application pool role.
-- Run without a transaction on a connection to master. Database.ExecuteDbScript puts
-- USE [<database>] before every batch that has no USE line of its own.
USE master
IF DB_ID(N'%RENMETO_DBNAME%') IS NULL
    CREATE DATABASE [%RENMETO_DBNAME%]
GO
-- Application pool accounts are added to this role by Database.AddUser.
IF DATABASE_PRINCIPAL_ID(N'WSS_Content_Application_Pools') IS NULL
    CREATE ROLE [WSS_Content_Application_Pools] AUTHORIZATION [dbo]
GO
