CREATE TABLE Node (MUID TEXT, Diameter FLOAT, GroundLevel FLOAT);
INSERT INTO Node VALUES ('N1', 1.2, 10.5), ('N2', 0.8, 9.75), ('N3', 1.0, 9.0);
CREATE TABLE Link (MUID TEXT, FromNode TEXT, ToNode TEXT, Length FLOAT);
INSERT INTO Link VALUES ('L1', 'N1', 'N2', 120.5), ('L2', 'N2', 'N3', 80.0);
