-- The BedMaster database tables that -polldb reads (the columns the waveform classes use).
CREATE TABLE wavecycletable (
    WaveCycleStart INT NOT NULL,
    WaveCycleStop INT NOT NULL,
    UnitBedUID INT NOT NULL
);

CREATE TABLE eventtable (
    EventTime INT NOT NULL,
    UnitBedUID INT NOT NULL,
    EventType INT NOT NULL,
    PatientName NVARCHAR(64) NOT NULL DEFAULT '',
    PatientID NVARCHAR(32) NOT NULL DEFAULT ''
);
