CREATE TABLE sync_users (user_name TEXT, group_name TEXT);
INSERT INTO sync_users VALUES
    ('alice', 'Finance'),
    ('bob', 'Finance'),
    ('alice', 'Sales'),
    ('carol', 'Sales');
