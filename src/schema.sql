CREATE DATABASE IF NOT EXISTS consul CHARACTER SET utf8mb4;
CREATE DATABASE IF NOT EXISTS webmail CHARACTER SET utf8mb4;
CREATE USER IF NOT EXISTS 'telretor'@'127.0.0.1' IDENTIFIED BY 'telretor';
GRANT ALL ON consul.* TO 'telretor'@'127.0.0.1';
GRANT ALL ON webmail.* TO 'telretor'@'127.0.0.1';

CREATE TABLE IF NOT EXISTS consul.anketa_new (
    p_id INT NOT NULL PRIMARY KEY,
    p_status INT
);

CREATE TABLE IF NOT EXISTS webmail.users (
    name VARCHAR(64) NOT NULL PRIMARY KEY,
    password VARCHAR(64) NOT NULL
);

CREATE TABLE IF NOT EXISTS webmail.Pochta (
    id INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
    Qaerdan VARCHAR(255),
    Qaerga VARCHAR(255),
    Subject VARCHAR(255),
    filename VARCHAR(255),
    create_date DATETIME,
    file_size INT,
    sent_date DATETIME,
    status INT NOT NULL DEFAULT 0
);
