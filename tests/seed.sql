-- Test data, loaded after host/schema.sql by tests/run.sh.

-- Reseller 10 is paid up (status 4, payer -2) and uses its white label; reseller 11 (payer -1) doesn't.
INSERT INTO business_info (business_id, business_name, source_id, application_id, reseller_id, payer_id, account_status)
    VALUES (10, 'White Reseller', 0, 3, 1, -2, 4), (11, 'Plain Reseller', 0, 3, 1, -1, 2);
INSERT INTO resellers (business_id, custom_studio, use_white_label, default_privilege_id, theme_id, adnet_account_id, pricing_method)
    VALUES (10, '<Studio><Application><Logo tooltip="White" /></Application></Studio>', true, 10, 0, 7, 1),
           (11, '<Studio />', false, 11, 0, 8, 1);
INSERT INTO privileges VALUES (10, 10, 'privilege', '<Groups><Group name="Screens" visible="1"/></Groups>'),
                              (11, 11, 'privilege', '<Groups/>'), (12, 10, 'viewer', '<Groups/>');
INSERT INTO users VALUES ('reseller@white.example', 'white-pw'), ('reseller@plain.example', 'plain-pw');
INSERT INTO business_users (user_id, business_id, privilege_id) VALUES ('reseller@white.example', 10, 10), ('reseller@plain.example', 11, 11);

-- Customers 20 to 25 of reseller 10, and template 26 of reseller 10 for clients from 6.0 on.
INSERT INTO business_info (business_id, business_name, business_description, source_id, application_id, reseller_id, account_status)
    VALUES (20, 'Customer Twenty', 'Shop', 0, 2, 10, 2), (21, 'Customer TwentyOne', '', 0, 2, 10, 2),
           (22, 'Customer TwentyTwo', '', 0, 2, 10, 2), (23, 'Customer TwentyThree', '', 0, 2, 10, 2),
           (24, 'Customer TwentyFour', '', 0, 2, 10, 2), (25, 'Customer TwentyFive', '', 0, 2, 1, 1),
           (26, 'Touch template', 'For touch screens', 0, 2, 10, 2);
INSERT INTO customers (business_id, max_monitors, max_data_storage, studio_type, web_token, allow_sharing, adnet_customer_id)
    VALUES (20, 1000, 25, 0, '123456', true, 30), (21, 1000, 25, 1, null, true, 31), (22, 1000, 25, 0, null, false, 32),
           (23, 1000, 25, 0, null, false, 33), (24, 1000, 25, 0, null, false, 34), (25, 1000, 25, 0, null, false, 35),
           (26, 1000, 25, 0, null, false, 36);
INSERT INTO users VALUES ('customer20@mail.example', 'c20-pw'), ('customer21@mail.example', 'c21-pw'),
    ('customer22@mail.example', 'c22-pw'), ('customer23@mail.example', 'c23-pw'), ('customer24@mail.example', 'c24-pw'),
    ('customer25@mail.example', 'c25-pw');
INSERT INTO business_users (user_id, business_id, privilege_id) VALUES ('customer20@mail.example', 20, 10),
    ('customer21@mail.example', 21, 10), ('customer22@mail.example', 22, 10), ('customer23@mail.example', 23, 10),
    ('customer24@mail.example', 24, 12), ('customer25@mail.example', 25, 1);
INSERT INTO reseller_templates (reseller_template_id, business_id, preview_url, min_version, filter_touch)
    VALUES (2, 26, 'http://127.0.0.1:8080/WebService/SignageStudio.aspx', '6.0', 1);

-- An app for clients from 4.0 on, with a component and its mime type, and one for 9.0 on.
INSERT INTO apps VALUES (100, 'Player', 'player_help', 'Plays campaigns', false, false, 0, '4.0'),
                        (101, 'Future', 'future_help', 'Not yet', true, false, 9.99, '9.0');
INSERT INTO app_components VALUES (1000, 100, 3000, 'Video', '1.2', 'Video.swf', 'Video.swf', null, true, true, null, true),
                                  (1001, 101, 3001, 'Later', '1.0', 'Later.swf', null, null, false, false, null, null);
INSERT INTO app_component_mime_types VALUES (1000, 'video/mp4', 'resources', 'Video');
INSERT INTO reseller_apps VALUES (10, 101, true);
INSERT INTO weathers VALUES (1, 'Sunny', 'Sunny.swf', 'SunnyClass');

-- A second local with its own password, and more strings with their history.
INSERT INTO localization_locals VALUES (11, 'fr_FR', 'fr', 1, 'fr-password');
INSERT INTO localization_bundles VALUES (2, 'player');
INSERT INTO localization_strings VALUES (2, 'welcome', 0, 'Bienvenue', 0, 11, 1), (3, 'goodbye', 0, 'Goodbye', 0, 10, 1),
    (4, 'goodbye', 1, 'Good bye', 0, 10, 1), (5, 'play', 0, 'Play "now"', 0, 10, 2), (6, 'goodbye', 0, 'Au revoir', 0, 11, 1);

-- Customer 27 of the provider, to be upgraded to a reseller.
INSERT INTO business_info (business_id, business_name, source_id, application_id, reseller_id, account_status)
    VALUES (27, 'Customer TwentySeven', 0, 2, 1, 2);
INSERT INTO customers (business_id, max_monitors, max_data_storage, studio_type) VALUES (27, 1000, 25, 0);
INSERT INTO users VALUES ('customer27@mail.example', 'c27-pw');
INSERT INTO business_users (user_id, business_id, privilege_id) VALUES ('customer27@mail.example', 27, 1);

-- Resellers for the billing status sync: payers -2 and -3 are blocked, -1 pays up front, 777777 is
-- unknown to the pay service; 12 pays through a checkout profile of payer 900.
INSERT INTO business_info (business_id, business_name, source_id, application_id, reseller_id, payer_id, account_status)
    VALUES (12, 'Paying Reseller', 0, 3, 1, 900, 2), (13, 'Reseller Minus Two', 0, 3, 1, -2, 2),
           (14, 'Reseller Minus Three', 0, 3, 1, -3, 2), (15, 'Reseller Minus One', 0, 3, 1, -1, 4),
           (16, 'Reseller Not Found', 0, 3, 1, 777777, 3);
INSERT INTO resellers (business_id, custom_studio, use_white_label, default_privilege_id, adnet_account_id)
    VALUES (12, '<Studio />', false, 1, 1), (13, '<Studio />', false, 1, 1), (14, '<Studio />', false, 1, 1),
           (15, '<Studio />', true, 1, 1), (16, '<Studio />', true, 1, 1);

-- Accounts to delete: customer 28, and reseller 17 with its customer 29.
INSERT INTO business_info (business_id, business_name, source_id, application_id, reseller_id, payer_id, account_status)
    VALUES (28, 'Customer TwentyEight', 0, 2, 1, null, 2), (17, 'Reseller Seventeen', 0, 3, 1, -1, 2),
           (29, 'Customer TwentyNine', 0, 2, 17, null, 2);
INSERT INTO customers (business_id, max_monitors, max_data_storage, studio_type) VALUES (28, 1000, 25, 0), (29, 1000, 25, 0);
INSERT INTO resellers (business_id, custom_studio, default_privilege_id, adnet_account_id) VALUES (17, '<Studio />', 17, 1);
INSERT INTO privileges VALUES (17, 17, 'privilege', '<Groups/>');
INSERT INTO users VALUES ('customer28@mail.example', 'c28-pw'), ('reseller17@mail.example', 'r17-pw'), ('customer29@mail.example', 'c29-pw');
INSERT INTO business_users (user_id, business_id, privilege_id) VALUES ('customer28@mail.example', 28, 1),
    ('reseller17@mail.example', 17, 17), ('customer29@mail.example', 29, 17);

-- Unverified accounts: customer 30, customer 31 on a source that doesn't exist, reseller 18, and
-- customer 32 of the provider named VelveTra, which gets the verified account email.
INSERT INTO business_info (business_id, business_name, source_id, application_id, reseller_id, payer_id, account_status)
    VALUES (30, 'Customer Thirty', 0, 2, 1, null, 0), (31, 'Customer ThirtyOne', 5, 2, 1, null, 0),
           (18, 'Reseller Eighteen', 0, 3, 1, -1, 0), (32, 'VelveTra', 0, 2, 1, null, 0);
INSERT INTO customers (business_id, max_monitors, max_data_storage, studio_type) VALUES (30, 1000, 25, 0), (31, 1000, 25, 0), (32, 1000, 25, 0);
INSERT INTO resellers (business_id, custom_studio, default_privilege_id, adnet_account_id) VALUES (18, '<Studio />', 1, 1);
INSERT INTO users VALUES ('customer30@mail.example', 'c30-pw'), ('customer31@mail.example', 'c31-pw'),
    ('reseller18@mail.example', 'r18-pw'), ('velvetra@mail.example', 'v-pw');
INSERT INTO business_users (user_id, business_id, privilege_id) VALUES ('customer30@mail.example', 30, 1),
    ('customer31@mail.example', 31, 1), ('reseller18@mail.example', 18, 1), ('velvetra@mail.example', 32, 1);

-- Reseller 19 (paid up), managed in-process, with customers 33 to 35; 36 is the provider's.
INSERT INTO business_info (business_id, business_name, source_id, application_id, reseller_id, payer_id, account_status)
    VALUES (19, 'Reseller Nineteen', 0, 3, 1, -2, 4), (33, 'Customer ThirtyThree', 0, 2, 19, null, 2),
           (34, 'Customer ThirtyFour', 0, 2, 19, null, 2), (35, 'Customer ThirtyFive', 0, 2, 19, null, 2),
           (36, 'Customer ThirtySix', 0, 2, 1, null, 2);
INSERT INTO resellers (business_id, custom_studio, use_white_label, default_privilege_id, adnet_account_id)
    VALUES (19, '<Studio />', true, 19, 1);
INSERT INTO privileges VALUES (19, 19, 'privilege', '<Groups/>');
INSERT INTO customers (business_id, max_monitors, max_data_storage, studio_type, web_token, allow_sharing)
    VALUES (33, 1000, 25, 0, '111111', true), (34, 1000, 25, 0, null, true), (35, 1000, 25, 0, null, false), (36, 1000, 25, 0, null, false);
INSERT INTO users VALUES ('reseller19@mail.example', 'r19-pw'), ('customer33@mail.example', 'c33-pw'),
    ('customer34@mail.example', 'c34-pw'), ('customer35@mail.example', 'c35-pw'), ('customer36@mail.example', 'c36-pw');
INSERT INTO business_users (user_id, business_id, privilege_id) VALUES ('reseller19@mail.example', 19, 19),
    ('customer33@mail.example', 33, 19), ('customer34@mail.example', 34, 19), ('customer35@mail.example', 35, 19),
    ('customer36@mail.example', 36, 1);

-- Customer 37 of the provider uses the lite studio.
INSERT INTO business_info (business_id, business_name, source_id, application_id, reseller_id, account_status)
    VALUES (37, 'Lite Customer', 0, 2, 1, 1);
INSERT INTO customers (business_id, max_monitors, max_data_storage, studio_lite, studio_type) VALUES (37, 1000, 25, true, 1);
INSERT INTO users VALUES ('lite37@mail.example', 'lite-pw');
INSERT INTO business_users (user_id, business_id, privilege_id) VALUES ('lite37@mail.example', 37, 1);
