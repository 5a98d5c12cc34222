-- The whitelist and the banlist that the splash screen checks (Server.Database in access.json).
CREATE TABLE IF NOT EXISTS whitelist (
    id INT AUTO_INCREMENT PRIMARY KEY,
    steamid BIGINT NOT NULL
);

CREATE TABLE IF NOT EXISTS banlist (
    id INT AUTO_INCREMENT PRIMARY KEY,
    steamid BIGINT NOT NULL,
    reason INT NOT NULL
);
