-- Data for the local run (not real office data): zones, desks, one admin user and an active
-- review-mode row for the app's version 1.0 on android, whose key is 123456.
INSERT IGNORE INTO zones(idzones, name) VALUES
    ('2A', '2A Long Wing'),
    ('2C', '2C Short Wing'),
    ('Unassigned desks', 'Unassigned desks');

INSERT INTO desks(deskID, zone)
SELECT d.deskID, d.zone FROM (
    SELECT 1 AS deskID, '2A' AS zone UNION ALL SELECT 2, '2A' UNION ALL SELECT 3, '2A'
    UNION ALL SELECT 1, '2C' UNION ALL SELECT 2, '2C'
    UNION ALL SELECT 1, 'Unassigned desks' UNION ALL SELECT 2, 'Unassigned desks'
) d WHERE NOT EXISTS (SELECT * FROM desks);

INSERT IGNORE INTO users(email, isAdmin) VALUES ('admin@bribelix.example', TRUE);

INSERT INTO reviewmode(platform, version, SecretKey, isActive)
SELECT 'android', '1.0', SHA2('123456', 512), TRUE FROM DUAL
WHERE NOT EXISTS (SELECT * FROM reviewmode);
