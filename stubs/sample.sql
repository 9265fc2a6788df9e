-- Sample rows for the start command: a TCP device and two RTU devices at the stand-ins that run.sh starts.
DELETE FROM device; DELETE FROM variable; DELETE FROM view_var;
INSERT INTO device (device_id, interface_type, ip, port, address) VALUES ('tcp1', 1, '127.0.0.1', 5020, 1);
INSERT INTO device (device_id, interface_type, com_name, address) VALUES ('rtu1', 0, '@RUN@/ttyWebX', 1), ('rtu2', 0, '@RUN@/ttyWebX', 2);
INSERT INTO variable (variable_id, device_id, type, reg_addr, factor, hi_alarm_en, hi_alarm_val) VALUES
  ('switch', 'tcp1', 0, '00001', 1, 0, '0'),
  ('temperature', 'tcp1', 2, '40001', 0.1, 1, '20'),
  ('counter', 'tcp1', 4, '40002', 1, 0, '0'),
  ('pressure', 'tcp1', 5, '40004', 1, 0, '0'),
  ('name', 'tcp1', 6, '40006', 1, 0, '0'),
  ('level1', 'rtu1', 3, '40001', 1, 0, '0'),
  ('level2', 'rtu2', 3, '40001', 1, 0, '0');
INSERT INTO view_var SELECT variable_id FROM variable;
