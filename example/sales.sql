CREATE TABLE regions (code TEXT PRIMARY KEY, name TEXT, sort INTEGER);
INSERT INTO regions VALUES ('N', 'North', 1), ('S', 'South', 2), ('E', 'East', 3), ('W', 'West', 4);
CREATE TABLE sales (region TEXT, product TEXT, year INTEGER, amount REAL);
INSERT INTO sales VALUES
 ('N', 'Apples', 2025, 120), ('N', 'Pears', 2025, 80), ('S', 'Apples', 2025, 95), ('S', 'Plums', 2025, 40),
 ('E', 'Pears', 2025, 60), ('W', 'Apples', 2025, 75), ('N', 'Apples', 2026, 130), ('S', 'Pears', 2026, 55),
 ('E', 'Plums', 2026, 35), ('W', 'Pears', 2026, 90);
