CREATE SCHEMA elh
GO
CREATE SCHEMA fiber
GO
CREATE TABLE [elh].[Velkomstbrev] (Navn nvarchar(200), Email nvarchar(200), Privat bit, InvitationSent datetime NULL);
CREATE TABLE [fiber].[Velkomstbrev] (Navn nvarchar(200), Email nvarchar(200), Privat bit, InvitationSent datetime NULL);
CREATE TABLE [elh].[Henvendelser] (Name nvarchar(200), Email nvarchar(200), Invited datetime NULL);
CREATE TABLE [fiber].[Henvendelser] (Name nvarchar(200), Email nvarchar(200), Invited datetime NULL);
GO
