-- mHome database, version 2.0.1 (the layout DbUpdater leaves), run once to create the file named by
-- mAuServer.ConnectionString when it does not exist yet. INT columns read back as Int32, BIT as Boolean.
CREATE TABLE [tblCfgGrp] (
 [grp_id] INTEGER PRIMARY KEY AUTOINCREMENT NOT NULL,
 [sort_order] INT NULL,
 [visible] BIT,
 [grp_title] TEXT(100) UNIQUE NOT NULL,
 [grp_description] TEXT(250) NOT NULL);
CREATE TABLE [tblCfgItem] (
 [cfg_id] INTEGER PRIMARY KEY AUTOINCREMENT NOT NULL,
 [grp_id] INT NOT NULL,
 [sort_order] INT NULL,
 [cfg_access] TEXT(1),
 [cfg_type] TEXT(1),
 [cfg_title] TEXT(100) NOT NULL,
 [cfg_key] TEXT(100) NOT NULL,
 [cfg_value] TEXT(250) NOT NULL,
 [cfg_description] TEXT(250) NOT NULL,
 [select_list] TEXT(250) NULL,
 CONSTRAINT [grp_id_cfg_key] UNIQUE ([grp_id], [cfg_key]));
CREATE TABLE [tblZone] (
 [zoneID] INT PRIMARY KEY NOT NULL,
 [zname] TEXT(50),
 [zorder] INT);
CREATE TABLE [tblDevice] (
 [deviceID] INT PRIMARY KEY NOT NULL,
 [dname] TEXT(50),
 [address] TEXT(255),
 [module] TEXT(50),
 [image] TEXT(50),
 [zone] INT,
 [dorder] INT,
 [adapter] TEXT(50),
 [adptprotocol] TEXT(50),
 [notify_flags] INT,
 [visible] BIT,
 [options] TEXT(255));
CREATE TABLE [tblMacro] (
 [macroID] INT PRIMARY KEY NOT NULL,
 [mname] TEXT(50),
 [zone] INT,
 [image] TEXT(50),
 [manual] BIT,
 [enabled] BIT,
 [morder] INT,
 [triggers] INT);
CREATE TABLE [tblTrigger] (
 [trigID] INT PRIMARY KEY NOT NULL,
 [tname] TEXT(50),
 [macroID] INT NOT NULL,
 [torder] INT,
 [enabled] BIT);
CREATE TABLE [tblCondition] (
 [condID] INT PRIMARY KEY NOT NULL,
 [trigID] INT NOT NULL,
 [ctype] TEXT(50),
 [condition] TEXT(255));
CREATE TABLE [tblAction] (
 [actID] INT PRIMARY KEY NOT NULL,
 [aname] TEXT(50),
 [macroID] INT NOT NULL,
 [aorder] INT,
 [enabled] BIT,
 [atype] TEXT(50),
 [command] TEXT(255));
CREATE TABLE [tblCommand] (
 [cmd_id] INT PRIMARY KEY NOT NULL,
 [cmd_name] TEXT(20),
 [cmd_code] MEMO NOT NULL,
 [cmd_trigger] TEXT(50),
 [cmd_order] INT NULL,
 [cmd_is] TEXT(1));
CREATE TABLE [tblAccounts] (
 [user_name] TEXT(16) PRIMARY KEY NOT NULL,
 [user_pin] TEXT(4) NOT NULL,
 [user_image] TEXT(50),
 [access_level] INT NOT NULL);
INSERT INTO [tblCfgGrp] VALUES (1, 1, FALSE, 'Module Options', 'Hidden configuration');
INSERT INTO [tblCfgGrp] VALUES (2, 2, FALSE, 'Login Data', 'Control login to mControl(tm)');
INSERT INTO [tblCfgGrp] VALUES (3, 3, TRUE,  'My Details', 'General information about mControl(tm) owner');
INSERT INTO [tblCfgGrp] VALUES (4, 4, TRUE,  'Preferences', 'My mControl(tm) preferences and settings');
INSERT INTO [tblCfgGrp] VALUES (5, 5, TRUE,  'Sun Rise/Set', 'Sunrise/Sunset related settings');
INSERT INTO [tblCfgGrp] VALUES (6, 6, TRUE,  'User Settings', 'User discretionary settings');
INSERT INTO [tblCfgItem] (grp_id, sort_order, cfg_access, cfg_type, cfg_title, cfg_key, cfg_value, cfg_description, select_list) VALUES (1, 1, 'M', 'T', 'Database Ver.', 'DB_VERSION', '2.0.1', 'Current database version', '');
INSERT INTO [tblCfgItem] (grp_id, sort_order, cfg_access, cfg_type, cfg_title, cfg_key, cfg_value, cfg_description, select_list) VALUES (2, 1, 'O', 'B', 'Require Login?', 'REQUIRE_LOGIN', 'false', 'User has to supply name/password to use mControl(tm)?', '');
INSERT INTO [tblCfgItem] (grp_id, sort_order, cfg_access, cfg_type, cfg_title, cfg_key, cfg_value, cfg_description, select_list) VALUES (2, 2, 'O', 'T', 'Login Name:', 'LOGIN_NAME', '', 'Login name which allows you to login', '');
INSERT INTO [tblCfgItem] (grp_id, sort_order, cfg_access, cfg_type, cfg_title, cfg_key, cfg_value, cfg_description, select_list) VALUES (2, 3, 'O', 'T', 'Password:', 'LOGIN_PASS', '', 'Password to allow accessing the application', '');
INSERT INTO [tblCfgItem] (grp_id, sort_order, cfg_access, cfg_type, cfg_title, cfg_key, cfg_value, cfg_description, select_list) VALUES (3, 1, 'O', 'T', 'Name:', 'USER_NAME', '', 'Owner name', '');
INSERT INTO [tblCfgItem] (grp_id, sort_order, cfg_access, cfg_type, cfg_title, cfg_key, cfg_value, cfg_description, select_list) VALUES (3, 2, 'O', 'T', 'Address:', 'USER_ADDRESS', '', 'Owner address', '');
INSERT INTO [tblCfgItem] (grp_id, sort_order, cfg_access, cfg_type, cfg_title, cfg_key, cfg_value, cfg_description, select_list) VALUES (3, 3, 'O', 'T', 'City:', 'USER_CITY', '', 'Owner city', '');
INSERT INTO [tblCfgItem] (grp_id, sort_order, cfg_access, cfg_type, cfg_title, cfg_key, cfg_value, cfg_description, select_list) VALUES (3, 4, 'O', 'T', 'State/Province:', 'USER_PROVINCE', '', 'Owner province/state', '');
INSERT INTO [tblCfgItem] (grp_id, sort_order, cfg_access, cfg_type, cfg_title, cfg_key, cfg_value, cfg_description, select_list) VALUES (3, 5, 'O', 'T', 'Zip/Postal Code:', 'USER_POSTCODE', '', 'Owner post/zip code', '');
INSERT INTO [tblCfgItem] (grp_id, sort_order, cfg_access, cfg_type, cfg_title, cfg_key, cfg_value, cfg_description, select_list) VALUES (3, 6, 'O', 'T', 'Country:', 'USER_COUNTRY', '', 'Owner country', '');
INSERT INTO [tblCfgItem] (grp_id, sort_order, cfg_access, cfg_type, cfg_title, cfg_key, cfg_value, cfg_description, select_list) VALUES (4, 1, 'O', 'L', 'Style:', 'UI_STYLESHEET', 'Blue - Static', 'User interface style', 'Blue - Static|Blue - Active');
INSERT INTO [tblCfgItem] (grp_id, sort_order, cfg_access, cfg_type, cfg_title, cfg_key, cfg_value, cfg_description, select_list) VALUES (4, 2, 'O', 'L', 'Language:', 'UI_LANGUAGE', 'English', 'User interface language', 'English');
INSERT INTO [tblCfgItem] (grp_id, sort_order, cfg_access, cfg_type, cfg_title, cfg_key, cfg_value, cfg_description, select_list) VALUES (4, 3, 'O', 'L', 'mServer Name:', 'INSTANCE_NAME', 'mHome Automation Server', 'Unique mServer instance name', '');
INSERT INTO [tblCfgItem] (grp_id, sort_order, cfg_access, cfg_type, cfg_title, cfg_key, cfg_value, cfg_description, select_list) VALUES (5, 1, 'O', 'T', 'Longitude:', 'LONGITUDE', '-123:10', 'My location longitude (+:East/-:West of Greenwich)', '');
INSERT INTO [tblCfgItem] (grp_id, sort_order, cfg_access, cfg_type, cfg_title, cfg_key, cfg_value, cfg_description, select_list) VALUES (5, 2, 'O', 'T', 'Latitude:', 'LATITUDE', '+49:11', 'My location longitude (+:North, -:South of equator)', '');
