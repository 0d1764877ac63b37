-- Sample measurements, the same on both sides: two alarms and one frequency measurement.
INSERT OR IGNORE INTO ActiveMeasurements (ID, SignalID, SignalType) VALUES
    ('EVENT:1', '3a6f0d52-8c1e-4b7a-9e21-5d4c7b8a1f01', 'ALRM'),
    ('EVENT:2', '3a6f0d52-8c1e-4b7a-9e21-5d4c7b8a1f02', 'ALRM'),
    ('PPA:3', '3a6f0d52-8c1e-4b7a-9e21-5d4c7b8a1f03', 'FREQ');
