-- Database yun: device and variable settings that WebX reads, values it writes, requests it takes.
CREATE DATABASE IF NOT EXISTS yun DEFAULT CHARACTER SET utf8mb4;
USE yun;

-- interface_type: 0 = RTU (com_name, address), 1 = TCP (ip, port, address)
CREATE TABLE IF NOT EXISTS device (
  device_id VARCHAR(64) PRIMARY KEY,
  interface_type TINYINT NOT NULL DEFAULT 1,
  com_name VARCHAR(128) NOT NULL DEFAULT '',
  ip VARCHAR(64) NOT NULL DEFAULT '',
  port INT NOT NULL DEFAULT 0,
  address TINYINT UNSIGNED NOT NULL DEFAULT 1
);

-- type: 0 bit, 1 byte, 2 short, 3 ushort, 4 long, 5 float, 6 string
-- reg_addr: hex text, type digit then decimal register number, such as 40001 or 00001
-- io_alarm_type: 0 none, 1 alarm when closed (0), 2 alarm when open (1)
CREATE TABLE IF NOT EXISTS variable (
  variable_id VARCHAR(64) PRIMARY KEY,
  device_id VARCHAR(64) NOT NULL,
  type TINYINT UNSIGNED NOT NULL DEFAULT 3,
  reg_addr VARCHAR(16) NOT NULL,
  frequency INT NOT NULL DEFAULT 1000,
  factor FLOAT NOT NULL DEFAULT 1,
  io_alarm_type TINYINT UNSIGNED NOT NULL DEFAULT 0,
  hi_alarm_en TINYINT UNSIGNED NOT NULL DEFAULT 0,
  hi_alarm_val VARCHAR(32) NOT NULL DEFAULT '0',
  lo_alarm_en TINYINT UNSIGNED NOT NULL DEFAULT 0,
  lo_alarm_val VARCHAR(32) NOT NULL DEFAULT '0',
  alarm_dead_en TINYINT UNSIGNED NOT NULL DEFAULT 0,
  alarm_dead_val VARCHAR(32) NOT NULL DEFAULT '0'
);

-- the variables to collect
CREATE TABLE IF NOT EXISTS view_var (
  variable_id VARCHAR(64) PRIMARY KEY
);

CREATE TABLE IF NOT EXISTS mem_bit (variable_id VARCHAR(64) PRIMARY KEY, value TINYINT UNSIGNED, is_alarm TINYINT, time INT UNSIGNED);
CREATE TABLE IF NOT EXISTS mem_byte (variable_id VARCHAR(64) PRIMARY KEY, value TINYINT UNSIGNED, is_alarm TINYINT, time INT UNSIGNED);
CREATE TABLE IF NOT EXISTS mem_short (variable_id VARCHAR(64) PRIMARY KEY, value SMALLINT, is_alarm TINYINT, time INT UNSIGNED);
CREATE TABLE IF NOT EXISTS mem_ushort (variable_id VARCHAR(64) PRIMARY KEY, value SMALLINT UNSIGNED, is_alarm TINYINT, time INT UNSIGNED);
CREATE TABLE IF NOT EXISTS mem_long (variable_id VARCHAR(64) PRIMARY KEY, value INT, is_alarm TINYINT, time INT UNSIGNED);
CREATE TABLE IF NOT EXISTS mem_float (variable_id VARCHAR(64) PRIMARY KEY, value DOUBLE, is_alarm TINYINT, time INT UNSIGNED);
CREATE TABLE IF NOT EXISTS mem_string (variable_id VARCHAR(64) PRIMARY KEY, value VARCHAR(128), is_alarm TINYINT, time INT UNSIGNED);

-- id 1: reload the settings; id 2: write value to the variable at reg_addr of device_id
CREATE TABLE IF NOT EXISTS data_exchange (
  id INT NOT NULL,
  device_id VARCHAR(64) NOT NULL DEFAULT '',
  var_id VARCHAR(64) NOT NULL DEFAULT '',
  var_type TINYINT UNSIGNED NOT NULL DEFAULT 0,
  reg_addr VARCHAR(16) NOT NULL DEFAULT '',
  value VARCHAR(255) NOT NULL DEFAULT ''
);
