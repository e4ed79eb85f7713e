-- Postgres-direct mode (appsettings "Database"): the tables PostgresAuthService and PostgresGameCatalog use.
-- DbConnectionFactory puts the "launcher" schema on the search path; game versions live in "hops".

CREATE SCHEMA IF NOT EXISTS launcher;

CREATE TABLE IF NOT EXISTS launcher.accounts (
    id             bigserial   PRIMARY KEY,
    username       text        NOT NULL,
    email          text        NOT NULL,
    password_hash  text        NOT NULL,
    is_active      boolean     NOT NULL DEFAULT true,
    created_at     timestamptz NOT NULL DEFAULT now(),
    last_login_at  timestamptz
);

CREATE UNIQUE INDEX IF NOT EXISTS accounts_username_key ON launcher.accounts (lower(username));
CREATE UNIQUE INDEX IF NOT EXISTS accounts_email_key ON launcher.accounts (lower(email));

CREATE SCHEMA IF NOT EXISTS hops;

CREATE TABLE IF NOT EXISTS hops.game_updates (
    code     text PRIMARY KEY,
    version  text,
    notes    text
);
