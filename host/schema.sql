-- The master database: every table and sequence that the site's SQL names, and the provider
-- business 1 with its user, privilege, theme, the en_US local and one template, so the caches load.
CREATE SEQUENCE last_business_id START 1000;
CREATE SEQUENCE last_privilege_id START 1000;
CREATE SEQUENCE last_resource_bundle_string_id START 1000;

CREATE TABLE business_info (
    business_id integer PRIMARY KEY,
    business_name text,
    business_description text,
    source_id integer NOT NULL DEFAULT 0,
    application_id integer,
    reseller_id integer,
    payer_id integer,
    account_status integer NOT NULL DEFAULT 0,
    archive_state integer,
    from_template_id integer,
    notes text,
    last_login_time timestamp,
    created_host_address text
);

CREATE TABLE customers (
    business_id integer PRIMARY KEY,
    max_monitors integer,
    max_data_storage integer,
    from_template_id integer,
    studio_lite boolean,
    studio_type integer,
    web_token text,
    allow_sharing boolean,
    weather_id integer,
    adnet_customer_id integer,
    adnet_customer_token text,
    creatd_by integer
);

CREATE TABLE resellers (
    business_id integer PRIMARY KEY,
    custom_studio text,
    use_white_label boolean NOT NULL DEFAULT false,
    default_privilege_id integer,
    theme_id integer,
    adnet_account_id integer,
    adnet_account_token text,
    pricing_method integer
);

-- SELECT * over business_info and customers reads the first from_template_id, business_info's: it
-- follows the customer's own.
CREATE FUNCTION customers_from_template_id() RETURNS trigger AS $$
BEGIN
    UPDATE business_info SET from_template_id = NEW.from_template_id WHERE business_id = NEW.business_id;
    RETURN NEW;
END $$ LANGUAGE plpgsql;
CREATE TRIGGER customers_from_template_id AFTER INSERT OR UPDATE OF from_template_id ON customers
    FOR EACH ROW EXECUTE FUNCTION customers_from_template_id();

CREATE TABLE users (
    user_id text PRIMARY KEY,
    user_password text
);

CREATE TABLE business_users (
    user_id text,
    business_id integer,
    privilege_id integer,
    access_mask integer NOT NULL DEFAULT 1
);

CREATE TABLE privileges (
    privilege_id integer PRIMARY KEY,
    reseller_id integer,
    privilege_name text,
    privilege_data text
);

CREATE TABLE business_contact_info (
    business_id integer,
    contact_first_name text,
    contact_last_name text,
    contact_email text,
    contact_address text,
    contact_city text,
    contact_state text,
    contact_contry text,
    zip_code text,
    contact_work_phone text,
    contact_cell_phone text
);

CREATE TABLE business_billing_info (
    business_id integer
);

CREATE TABLE themes (
    theme_id integer PRIMARY KEY,
    theme_name text NOT NULL,
    theme_ver text NOT NULL,
    studio_styles text NOT NULL,
    player_styles text NOT NULL,
    studio_icons text NOT NULL,
    player_icons text NOT NULL,
    component_icons text NOT NULL
);

CREATE TABLE weathers (
    weather_id integer PRIMARY KEY,
    weather_name text NOT NULL,
    weather_swf text NOT NULL,
    weather_class text NOT NULL
);

CREATE TABLE apps (
    app_id integer PRIMARY KEY,
    app_name text NOT NULL,
    help_name text NOT NULL,
    description text NOT NULL,
    uninstallable boolean NOT NULL,
    hidden boolean NOT NULL,
    price numeric NOT NULL DEFAULT 0,
    min_version text NOT NULL
);

CREATE TABLE app_components (
    app_component_id integer PRIMARY KEY,
    app_id integer NOT NULL,
    module_id integer NOT NULL,
    component_name text NOT NULL,
    version text NOT NULL,
    module_web text NOT NULL,
    module_air text,
    module_mobile text,
    show_in_timeline boolean NOT NULL,
    show_in_scene boolean NOT NULL,
    component_params text,
    easy boolean
);

CREATE TABLE app_component_mime_types (
    app_component_id integer NOT NULL,
    mime_type_name text NOT NULL,
    provider_type text,
    mime_type_label text NOT NULL
);

CREATE TABLE reseller_templates (
    reseller_template_id integer PRIMARY KEY,
    business_id integer NOT NULL,
    priview_params text,
    preview_url text,
    min_version text,
    filter_base integer,
    filter_touch integer,
    filter_gui integer
);

CREATE TABLE reseller_apps (
    business_id integer NOT NULL,
    app_id integer NOT NULL,
    installed boolean NOT NULL
);

CREATE TABLE localization_locals (
    local_id integer PRIMARY KEY,
    local text NOT NULL,
    local_code text NOT NULL,
    local_index integer,
    local_password text
);

CREATE TABLE localization_bundles (
    bundle_id integer PRIMARY KEY,
    bundle_name text NOT NULL
);

CREATE TABLE localization_strings (
    resource_bundle_string_id integer PRIMARY KEY,
    string_key text NOT NULL,
    string_revision integer NOT NULL,
    string_text text NOT NULL,
    modified_date bigint,
    local_id integer NOT NULL,
    bundle_id integer NOT NULL
);

-- The provider: business 1, the administrator of every reseller and customer.
INSERT INTO business_info (business_id, business_name, business_description, source_id, application_id, account_status)
    VALUES (1, 'QuadeLin.com', 'Provider', 0, 1, 2);
INSERT INTO resellers (business_id, custom_studio, use_white_label, default_privilege_id, theme_id)
    VALUES (1, '<Studio><Application><Logo tooltip="QuadeLin.com" /></Application></Studio>', true, 1, 0);
INSERT INTO privileges (privilege_id, reseller_id, privilege_name, privilege_data)
    VALUES (1, 1, 'privilege', '<Groups><Group name="Global" visible="1"><Tables global_settings="7"/></Group></Groups>');
INSERT INTO users (user_id, user_password) VALUES ('admin@quadelin.example', 'admin-password');
INSERT INTO business_users (user_id, business_id, privilege_id, access_mask) VALUES ('admin@quadelin.example', 1, 1, 1);
INSERT INTO themes VALUES (0, 'Default', '1.0', 'styles/studio.css', 'styles/player.css', 'icons/studio', 'icons/player', 'icons/components');

-- The template that new accounts of the provider start from.
INSERT INTO business_info (business_id, business_name, business_description, source_id, application_id, reseller_id, account_status)
    VALUES (2, 'Starter template', 'An empty campaign', 0, 2, 1, 2);
INSERT INTO customers (business_id, max_monitors, max_data_storage, studio_lite, studio_type) VALUES (2, 1000, 25, false, 0);
INSERT INTO reseller_templates (reseller_template_id, business_id, priview_params) VALUES (1, 2, 'businessId=2');

-- en_US is local 10, the one whose password guards adding and deleting string keys.
INSERT INTO localization_locals VALUES (10, 'en_US', 'en', 0, 'local-password');
INSERT INTO localization_bundles VALUES (1, 'studio');
INSERT INTO localization_strings VALUES (1, 'welcome', 0, 'Welcome', 0, 10, 1);
