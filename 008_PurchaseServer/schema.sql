-- MariaDB/MySQL schema for the purchase server, written from the statements in src/PurchaseHelper.cs.
-- INSERT INTO user_purchases VALUES (@username,0,0,0): username first, exactly four columns.
CREATE TABLE IF NOT EXISTS user_purchases (
  username VARCHAR(64) NOT NULL PRIMARY KEY,
  currency INT NOT NULL DEFAULT 0,
  purchase0 BIGINT UNSIGNED NOT NULL DEFAULT 0,
  purchase1 BIGINT UNSIGNED NOT NULL DEFAULT 0
);
-- SELECT * reads the first FieldCount-2 columns as the achievement sets (achievement<N>).
CREATE TABLE IF NOT EXISTS user_achievements (
  achievement0 BIGINT UNSIGNED NOT NULL DEFAULT 0,
  username VARCHAR(64) NOT NULL PRIMARY KEY,
  id INT NOT NULL AUTO_INCREMENT UNIQUE
);
