-- Tracked e-mails and their errors, for BAL.EmailBAL
CREATE TABLE IF NOT EXISTS email_detail (
    email_detail_id serial PRIMARY KEY,
    email_from text,
    email_to text,
    email_cc text,
    email_subject text,
    email_body text,
    email_event_id integer NOT NULL,
    order_detail_id integer,
    has_attachment boolean NOT NULL,
    is_sent boolean NOT NULL,
    created_on timestamp NOT NULL DEFAULT now()
);

CREATE TABLE IF NOT EXISTS email_error_log (
    email_error_log_id serial PRIMARY KEY,
    email_detail_id integer NOT NULL REFERENCES email_detail,
    error_code text NOT NULL,
    error_description text,
    created_on timestamp NOT NULL DEFAULT now()
);
