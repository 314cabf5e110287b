-- The tables of the configuration database that the meta-data export subscriber reads (SQLite).

CREATE TABLE Runtime(
    ID INTEGER PRIMARY KEY,
    SourceID INTEGER NOT NULL,
    SourceTable TEXT NOT NULL
);

CREATE TABLE Device(
    ID INTEGER PRIMARY KEY AUTOINCREMENT,
    ParentID INTEGER NULL REFERENCES Device(ID),
    UniqueID TEXT NOT NULL,
    Acronym TEXT NOT NULL,
    Name TEXT NULL,
    OriginalSource TEXT NULL,
    HistorianID INTEGER NULL,
    AccessID INTEGER NOT NULL DEFAULT 0,
    Longitude REAL NULL,
    Latitude REAL NULL,
    ContactList TEXT NULL,
    ConnectionString TEXT NULL,
    Internal INTEGER NOT NULL DEFAULT 1
);

CREATE TABLE SignalType(
    ID INTEGER PRIMARY KEY AUTOINCREMENT,
    Acronym TEXT NOT NULL
);

CREATE TABLE Measurement(
    SignalID TEXT PRIMARY KEY,
    DeviceID INTEGER NULL REFERENCES Device(ID),
    HistorianID INTEGER NULL,
    PointTag TEXT NOT NULL,
    AlternateTag TEXT NULL,
    SignalTypeID INTEGER NOT NULL REFERENCES SignalType(ID),
    PhasorSourceIndex INTEGER NULL,
    SignalReference TEXT NOT NULL,
    Description TEXT NULL,
    Internal INTEGER NOT NULL DEFAULT 1
);

CREATE TABLE Phasor(
    DeviceID INTEGER NOT NULL REFERENCES Device(ID),
    SourceIndex INTEGER NOT NULL,
    Label TEXT NOT NULL,
    Type TEXT NOT NULL DEFAULT 'V',
    Phase TEXT NOT NULL DEFAULT '+',
    BaseKV INTEGER NOT NULL DEFAULT 0,
    Internal INTEGER NOT NULL DEFAULT 1,
    PRIMARY KEY(DeviceID, SourceIndex)
);
