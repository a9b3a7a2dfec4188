/* Firebird schema of the LOGSERVER database: the tables, columns, generators and procedures that the
   OblaRo programs read and write. Run by the installer helper (OblaRo.Provision) through FbScript,
   one statement at a time, and by the tests of OblaRo.Connection. Dialect 3. */

CREATE TABLE LOGSQL (
  ID BIGINT NOT NULL,
  DATETIME TIMESTAMP,
  SOURCE VARCHAR(60) DEFAULT '',
  SQL BLOB SUB_TYPE TEXT,
  XML BLOB SUB_TYPE TEXT,
  CONSTRAINT PK_LOGSQL PRIMARY KEY (ID)
);

CREATE GENERATOR GEN_LOGSQL_ID;

SET TERM ^ ;

/* Catalog replication numbers come from the server's generator. */
CREATE TRIGGER LOGSQL_BI0 FOR LOGSQL ACTIVE BEFORE INSERT POSITION 0
AS
BEGIN
  IF (NEW.ID IS NULL) THEN NEW.ID = GEN_ID(GEN_LOGSQL_ID, 1);
END^

SET TERM ; ^
