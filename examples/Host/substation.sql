-- Substation sample events of the two alarms in measurements.sql; the second has ended.
INSERT OR IGNORE INTO EventDetails (EventGuid, MeasurementID, StartTime, EndTime, Type, Details) VALUES
    ('c41d9e27-5b3a-4f68-8d0e-2a7b6c9e4d11', '3a6f0d52-8c1e-4b7a-9e21-5d4c7b8a1f01', '2026-11-02 08:15:30.25', NULL, 'Fault', 'Phase=AG; Distance=12.5 km; Relay={21-1}'),
    ('c41d9e27-5b3a-4f68-8d0e-2a7b6c9e4d12', '3a6f0d52-8c1e-4b7a-9e21-5d4c7b8a1f02', '2026-11-03 14:02:11', '2026-11-03 14:02:13.5', 'Sag', 'Depth 0.62 pu');
