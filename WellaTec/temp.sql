-- Schema of the database template temp.dat, which Database.Create copies for a new database.
-- Unique columns are where the programs report native error 25016. Folders and feeds are
-- inserted without refresh/ticker, so both default to 'T' (refreshed and shown on the ticker).
CREATE TABLE Folders (
    id INTEGER PRIMARY KEY AUTOINCREMENT,
    name NVARCHAR(100) NOT NULL UNIQUE,
    refresh NCHAR(1) NOT NULL DEFAULT 'T',
    ticker NCHAR(1) NOT NULL DEFAULT 'T'
);
CREATE TABLE Feeds (
    id INTEGER PRIMARY KEY AUTOINCREMENT,
    title NVARCHAR(255) NOT NULL UNIQUE,
    description NTEXT,
    htmlUrl NVARCHAR(500),
    lang NVARCHAR(50),
    type NVARCHAR(10),
    version NVARCHAR(10),
    xmlUrl NVARCHAR(500) NOT NULL UNIQUE,
    folder BIGINT NOT NULL DEFAULT 0,
    refresh NCHAR(1) NOT NULL DEFAULT 'T',
    ticker NCHAR(1) NOT NULL DEFAULT 'T',
    lastModified NVARCHAR(50),
    checkUpdate NVARCHAR(500)
);
CREATE TABLE Feed_Data (
    id INTEGER PRIMARY KEY AUTOINCREMENT,
    channel BIGINT NOT NULL,
    title NVARCHAR(500),
    link NVARCHAR(500),
    description NTEXT,
    pubdate NVARCHAR(100),
    source NVARCHAR(255),
    enclosure_url NVARCHAR(500),
    enclosure_length NVARCHAR(50),
    enclosure_type NVARCHAR(100),
    created DATETIME
);
CREATE TABLE Temp_Feed_Data (
    id INTEGER PRIMARY KEY AUTOINCREMENT,
    channel BIGINT NOT NULL,
    title NVARCHAR(500),
    link NVARCHAR(500),
    description NTEXT,
    pubdate NVARCHAR(100),
    source NVARCHAR(255),
    enclosure_url NVARCHAR(500),
    enclosure_length NVARCHAR(50),
    enclosure_type NVARCHAR(100),
    created DATETIME
);
CREATE TABLE Countries (
    name NVARCHAR(100) PRIMARY KEY,
    selected NCHAR(1) NOT NULL DEFAULT 'F'
);
INSERT INTO Countries (name, selected) VALUES ('Germany', 'F');
INSERT INTO Countries (name, selected) VALUES ('Japan', 'F');
