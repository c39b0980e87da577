CREATE TABLE Master (NomeInstallazione TEXT, OraBackup DATETIME);
