-- Stand-in setup for this machine: the database user of App.config's ConnectionString and one active
-- sms_whatsapp_setup row pointing at stubs/lis_whatsapp.py on 127.0.0.1:8089. Load after schema.sql.
CREATE USER IF NOT EXISTS 'ws_whatsapp'@'localhost' IDENTIFIED BY 'ws_whatsapp';
CREATE USER IF NOT EXISTS 'ws_whatsapp'@'127.0.0.1' IDENTIFIED BY 'ws_whatsapp';
GRANT ALL PRIVILEGES ON lis.* TO 'ws_whatsapp'@'localhost';
GRANT ALL PRIVILEGES ON lis.* TO 'ws_whatsapp'@'127.0.0.1';

DELETE FROM sms_whatsapp_setup;
INSERT INTO sms_whatsapp_setup (APILink, ReportLink, PDFLink, UserName, UserPassword, prefix, IsActive) VALUES (
  'http://127.0.0.1:8089/api/send?user=USERNAME~pass=PASSWORD~mobile=MOBILENO~text=SMSTEXT~link=LabReport~name=PName',
  'http://127.0.0.1:8089/report?TestID=TEST_ID',
  'http://127.0.0.1:8089/reports/PDFLINK',
  'lisuser', 'lispass', 'LIS', 1);
