-- Tables that the repositories in src/Repositories read and write.

CREATE TABLE IF NOT EXISTS users (
    userID INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
    email VARCHAR(255) NOT NULL UNIQUE,
    isAdmin BOOLEAN NOT NULL DEFAULT FALSE
);

-- Both columns hold SHA2(..., 512) hex digests.
CREATE TABLE IF NOT EXISTS devices (
    deviceID INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
    secretKey CHAR(128) NOT NULL,
    userEmail CHAR(128) NOT NULL
);

CREATE TABLE IF NOT EXISTS reviewmode (
    platform VARCHAR(20) NOT NULL,
    version VARCHAR(20) NOT NULL,
    SecretKey CHAR(128) NOT NULL,
    isActive BOOLEAN NOT NULL DEFAULT FALSE
);

CREATE TABLE IF NOT EXISTS zones (
    idzones VARCHAR(45) NOT NULL PRIMARY KEY,
    name VARCHAR(100) NOT NULL
);

-- ID is the key that reservations store; deskID is the number users see.
CREATE TABLE IF NOT EXISTS desks (
    ID INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
    deskID INT NOT NULL,
    zone VARCHAR(45) NOT NULL,
    FOREIGN KEY (zone) REFERENCES zones(idzones)
);

CREATE TABLE IF NOT EXISTS reservations (
    reservationID INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
    userID INT NOT NULL,
    date DATE NOT NULL,
    deskID INT NOT NULL,
    dayPart VARCHAR(20) NOT NULL,
    FOREIGN KEY (deskID) REFERENCES desks(ID)
);
