-- renvaTix application database (MariaDB). Load it into an empty database:
--   mariadb -h 127.0.0.1 -P 3307 -u root renvaTix < renvaTix.sql

-- Access control

CREATE TABLE AccessCheckers (
	access_checker_id INT AUTO_INCREMENT PRIMARY KEY,
	access_checker_name NVARCHAR(255) NOT NULL UNIQUE,
	enable_security TINYINT(1) NOT NULL DEFAULT 0
);

CREATE TABLE AccessGroups (
	access_group_id INT AUTO_INCREMENT PRIMARY KEY,
	access_checker_id INT NOT NULL,
	access_group_name NVARCHAR(255) NOT NULL,
	description NVARCHAR(1024) NOT NULL DEFAULT '',
	FOREIGN KEY (access_checker_id) REFERENCES AccessCheckers (access_checker_id)
);

CREATE TABLE AccessGroupAccounts (
	access_group_id INT NOT NULL,
	account NVARCHAR(255) NOT NULL,
	sidnameuse INT NOT NULL,
	sid_string VARCHAR(255),
	PRIMARY KEY (access_group_id, account),
	FOREIGN KEY (access_group_id) REFERENCES AccessGroups (access_group_id)
);

CREATE TABLE AccessGroupPermissions (
	access_group_id INT NOT NULL,
	permission_text NVARCHAR(255) NOT NULL,
	PRIMARY KEY (access_group_id, permission_text),
	FOREIGN KEY (access_group_id) REFERENCES AccessGroups (access_group_id)
);

CREATE VIEW AppSecurityView AS
	SELECT c.access_checker_name, g.access_group_id, g.access_group_name, g.description,
		a.account, a.sidnameuse, a.sid_string, p.permission_text
	FROM AccessCheckers c
	JOIN AccessGroups g ON g.access_checker_id = c.access_checker_id
	JOIN AccessGroupAccounts a ON a.access_group_id = g.access_group_id
	LEFT JOIN AccessGroupPermissions p ON p.access_group_id = g.access_group_id;

CREATE VIEW AccessGroupsView AS
	SELECT c.access_checker_name, g.access_group_id, g.access_group_name, g.description
	FROM AccessCheckers c
	JOIN AccessGroups g ON g.access_checker_id = c.access_checker_id;

-- Agents and the hosts they run on

-- platform_id is the platform configured for the host, platform_type the one found on it.
CREATE TABLE Machines (
	machine_name NVARCHAR(255) PRIMARY KEY,
	platform_id INT NOT NULL DEFAULT 0,
	platform_type INT NOT NULL DEFAULT 0,
	repl_agent_deployable TINYINT(1) NOT NULL DEFAULT 0
);

CREATE TABLE Agents (
	agents_id INT AUTO_INCREMENT PRIMARY KEY,
	type INT NOT NULL,
	agents_machine NVARCHAR(255) NOT NULL,
	listen_port INT NOT NULL,
	user_name NVARCHAR(255),
	platform INT NOT NULL DEFAULT 0,
	service_guid CHAR(36) NOT NULL,
	is_purged TINYINT(1) NOT NULL DEFAULT 0,
	UNIQUE (type, agents_machine)
);

CREATE TABLE AgentGroups (
	AgentGroupID INT AUTO_INCREMENT PRIMARY KEY,
	AgentGroupName NVARCHAR(255) NOT NULL UNIQUE,
	Description NVARCHAR(1024)
);

CREATE TABLE LinkAgentGroupsAgents (
	AgentGroupID INT NOT NULL,
	agents_id INT NOT NULL PRIMARY KEY,
	FOREIGN KEY (AgentGroupID) REFERENCES AgentGroups (AgentGroupID),
	FOREIGN KEY (agents_id) REFERENCES Agents (agents_id)
);

CREATE TABLE VaultedCredentials (
	user_name NVARCHAR(255) PRIMARY KEY,
	password NVARCHAR(255)
);

DELIMITER //

CREATE PROCEDURE nvsp_InsUpd_AccessGroupAccounts(IN p_access_group_id INT, IN p_account NVARCHAR(255),
	IN p_sidnameuse INT, IN p_sid_string VARCHAR(255))
BEGIN
	INSERT INTO AccessGroupAccounts (access_group_id, account, sidnameuse, sid_string)
		VALUES (p_access_group_id, p_account, p_sidnameuse, p_sid_string)
		ON DUPLICATE KEY UPDATE sidnameuse = p_sidnameuse, sid_string = p_sid_string;
END //

CREATE PROCEDURE nvsp_Delete_AccessGroupAccounts(IN p_access_group_id INT, IN p_account NVARCHAR(255))
BEGIN
	DELETE FROM AccessGroupAccounts WHERE access_group_id = p_access_group_id AND account = p_account;
END //

CREATE PROCEDURE nvsp_InsUpd_AccessGroupPermissions(IN p_access_group_id INT, IN p_permission_text NVARCHAR(255))
BEGIN
	INSERT IGNORE INTO AccessGroupPermissions (access_group_id, permission_text)
		VALUES (p_access_group_id, p_permission_text);
END //

DELIMITER ;
