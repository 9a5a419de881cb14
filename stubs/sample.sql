-- A few roads of Vienna's centre with their tags, for the SQL Server stand-in and the tests.
-- The point (48.2006, 16.3710) lies 67 m from way 1 and 22 m from way 2, way 3 is far off.
INSERT INTO tWay (id, line) VALUES
  (1, GEOGRAPHY::STGeomFromText('LINESTRING(16.3700 48.2000, 16.3720 48.2000)', 4326)),
  (2, GEOGRAPHY::STGeomFromText('LINESTRING(16.3700 48.2008, 16.3720 48.2008)', 4326)),
  (3, GEOGRAPHY::STGeomFromText('LINESTRING(16.4500 48.2500, 16.4600 48.2500)', 4326));
INSERT INTO tWayTag (WayId, Typ, Info) VALUES
  (1, 'highway', 'residential'), (1, 'name', 'Main Street'),
  (2, 'highway', 'tertiary'), (2, 'name', 'Mill Lane'),
  (3, 'highway', 'primary'), (3, 'name', 'Danube Road');
INSERT INTO tNode (id, latitude, longitude) VALUES (1, 48.2004, 16.3712), (2, 48.2010, 16.3705);
INSERT INTO tTagText (id, info, NodeId, WayId) VALUES
  (1, 'Main Street Bakery', 1, NULL),
  (2, 'Main Street', NULL, 1),
  (3, 'Main Street Market', NULL, NULL),
  (4, 'Main Square', 2, NULL),
  (5, 'Mill Lane', NULL, 2);
