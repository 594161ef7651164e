-- The server database; applied at every start, creating only what is missing.
DO $$
BEGIN
    CREATE TYPE server_user_operation AS ENUM ('View', 'Edit', 'ChangePassword', 'Lock', 'Delete');
EXCEPTION
    WHEN duplicate_object THEN NULL;
END
$$;

CREATE TABLE IF NOT EXISTS users (
    id serial PRIMARY KEY,
    user_type text NOT NULL,
    user_key text NOT NULL,
    username text NOT NULL,
    display_name text,
    standard_display_name text,
    email text,
    email_confirmed boolean NOT NULL DEFAULT false,
    password text,
    token text,
    cookie_secret text,
    lock_secret text,
    password_reset_secret uuid,
    expires_password_reset timestamptz,
    last_password_change timestamptz,
    password_signature_factor text,
    password_last_validated_at timestamptz,
    mail_error text,
    primary_team_id integer,
    archived boolean NOT NULL DEFAULT false,
    deleted boolean NOT NULL DEFAULT false,
    disabled_at_utc timestamptz,
    is_system boolean NOT NULL DEFAULT false,
    username_on_web text,
    version integer NOT NULL DEFAULT 0
);

CREATE TABLE IF NOT EXISTS user_notifications (id serial PRIMARY KEY, user_id integer NOT NULL, message text);
CREATE TABLE IF NOT EXISTS notifications (id serial PRIMARY KEY, user_id integer NOT NULL, message text);
CREATE TABLE IF NOT EXISTS log_entries (id serial PRIMARY KEY, created_at timestamptz NOT NULL DEFAULT now(), level text NOT NULL, type text NOT NULL, data json);
CREATE TABLE IF NOT EXISTS settings (id serial PRIMARY KEY, key text NOT NULL, value_json text);

CREATE TABLE IF NOT EXISTS teams (id serial PRIMARY KEY, name text);
CREATE TABLE IF NOT EXISTS teams_users (team_id integer NOT NULL, user_id integer NOT NULL, environment_id text, operations text[] NOT NULL DEFAULT '{}');
CREATE TABLE IF NOT EXISTS groups_users (group_id integer NOT NULL, user_id integer NOT NULL);
CREATE TABLE IF NOT EXISTS teams_groups (team_id integer NOT NULL, group_id integer NOT NULL, operations text[] NOT NULL DEFAULT '{}');
CREATE TABLE IF NOT EXISTS teams_watch_groups (team_id integer NOT NULL, group_id integer NOT NULL);

CREATE TABLE IF NOT EXISTS server_roles (id text PRIMARY KEY, name text NOT NULL, operations text[] NOT NULL DEFAULT '{}', is_default boolean NOT NULL DEFAULT false);
CREATE TABLE IF NOT EXISTS server_roles_users (role_id text NOT NULL REFERENCES server_roles (id), user_id integer NOT NULL, PRIMARY KEY (role_id, user_id));
INSERT INTO server_roles (id, name, operations)
VALUES ('administrator', 'Administrator', '{EditSettings,EditScreenshotsSettings,CreateSetup,EditTimelines,ViewUsers}')
ON CONFLICT (id) DO NOTHING;

CREATE TABLE IF NOT EXISTS leaves (id serial PRIMARY KEY, user_id integer NOT NULL);
CREATE TABLE IF NOT EXISTS leave_types (id serial PRIMARY KEY, name text);
CREATE TABLE IF NOT EXISTS annual_leaves (id serial PRIMARY KEY, user_id integer NOT NULL);
CREATE TABLE IF NOT EXISTS tag_combination_lists (id serial PRIMARY KEY, name text);
CREATE TABLE IF NOT EXISTS assignments (key text PRIMARY KEY, user_ids integer[] NOT NULL DEFAULT '{}', data text);
