-- Master database (DB:RemoteRootDatabase): one row per customer account, written by the account portal.
CREATE DATABASE IF NOT EXISTS `cbmaster`;
USE `cbmaster`;

CREATE TABLE IF NOT EXISTS `useraccountos` (
    id INT PRIMARY KEY,
    redirectflag TINYINT(1) NOT NULL DEFAULT 1,
    authenticated TINYINT(1) NOT NULL DEFAULT 0
);
