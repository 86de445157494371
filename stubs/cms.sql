PRAGMA journal_mode=WAL;
-- The tables of the CMS stand-in. Guids are kept as text.
-- Page types and their property definitions; a dynamic property's definition has no page type.
CREATE TABLE tblPageType (pkID INTEGER PRIMARY KEY, Name TEXT NOT NULL);
CREATE TABLE tblPageDefinition (pkID INTEGER PRIMARY KEY, fkPageTypeID INTEGER REFERENCES tblPageType (pkID), Name TEXT NOT NULL, LongStringSettings INTEGER NOT NULL, SettingsID TEXT);
CREATE TABLE tblPropertySettingsContainer (pkID TEXT PRIMARY KEY);
CREATE TABLE tblPropertySettings (fkContainerID TEXT NOT NULL REFERENCES tblPropertySettingsContainer (pkID), TypeName TEXT NOT NULL, Settings TEXT NOT NULL);
-- Dynamic Data Store: a store's definition is a row a mapped property; its rows live in its TableName table.
CREATE TABLE tblStoreMapping (StoreName TEXT NOT NULL, TableName TEXT NOT NULL, PropertyName TEXT NOT NULL, PropertyType TEXT NOT NULL, ColumnName TEXT NOT NULL, DataType TEXT NOT NULL, Indexed INTEGER NOT NULL, PRIMARY KEY (StoreName, PropertyName));
CREATE TABLE tblBigTable (pkId INTEGER PRIMARY KEY, StoreName TEXT NOT NULL, String01 TEXT, String02 TEXT, Integer01 INTEGER);
-- Object Store: items of a schema, and relations between items.
CREATE TABLE tblSchema (pkID INTEGER PRIMARY KEY, SchemaId TEXT NOT NULL UNIQUE);
INSERT INTO tblSchema (SchemaId) VALUES ('Folder'), ('XForm'), ('EPiServer.XForms.XFormData');
CREATE TABLE tblItem (pkID TEXT PRIMARY KEY, fkSchemaId INTEGER NOT NULL REFERENCES tblSchema (pkID), Name TEXT, FormId TEXT, Data TEXT);
CREATE TABLE tblRelation (FromId TEXT NOT NULL, ToId TEXT NOT NULL, PRIMARY KEY (FromId, ToId));
-- XForms in the new store; the root folder has the empty Guid.
CREATE TABLE tblXFormFolder (pkID TEXT PRIMARY KEY, Name TEXT NOT NULL);
INSERT INTO tblXFormFolder (pkID, Name) VALUES ('00000000-0000-0000-0000-000000000000', '/');
CREATE TABLE tblXForm (pkID TEXT PRIMARY KEY, fkFolderID TEXT NOT NULL REFERENCES tblXFormFolder (pkID), Name TEXT NOT NULL CHECK (Name <> ''));
CREATE TABLE tblXFormData (pkID TEXT PRIMARY KEY, fkFormID TEXT NOT NULL REFERENCES tblXForm (pkID), Data TEXT);
