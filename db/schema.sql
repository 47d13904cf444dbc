-- The tables and columns that the SQL of LoadJvSince names.

CREATE TABLE racecourse (code text PRIMARY KEY);
-- Central courses 01-10 and the local courses 30-61 that A and B races are kept for.
INSERT INTO racecourse (code)
SELECT lpad(n::text, 2, '0') FROM generate_series(1, 10) AS n
UNION ALL SELECT n::text FROM generate_series(30, 61) AS n;

CREATE TABLE race (
    id serial PRIMARY KEY,
    held_year text NOT NULL,
    held_month_day text NOT NULL,
    held_on date GENERATED ALWAYS AS (make_date(held_year::int, substr(held_month_day, 1, 2)::int, substr(held_month_day, 3, 2)::int)) STORED,
    racecourse_code text NOT NULL,
    meeting_round smallint,
    meeting_day smallint,
    race_number smallint NOT NULL,
    data_kubun text,
    distance_m integer,
    distance_m_before integer,
    track_code text,
    track_code_before text,
    turf_going text,
    dirt_going text,
    weather text,
    turf_going_from_we boolean NOT NULL DEFAULT false,
    turf_going_we_at text,
    dirt_going_from_we boolean NOT NULL DEFAULT false,
    dirt_going_we_at text,
    course_kubun text,
    course_kubun_before text,
    post_time time,
    post_time_before time,
    starters_registered smallint,
    starters_ran smallint,
    grade_code text,
    race_name text,
    race_category_code text,
    race_condition_code text,
    special_race_number text,
    early_3f_tenths integer,
    early_4f_tenths integer,
    UNIQUE NULLS NOT DISTINCT (held_year, held_month_day, racecourse_code, meeting_round, meeting_day, race_number)
);

CREATE TABLE race_lap (
    race_id integer NOT NULL REFERENCES race (id),
    furlong_number smallint NOT NULL,
    lap_tenths integer
);

CREATE TABLE race_corner_passage (
    race_id integer NOT NULL REFERENCES race (id),
    passage_index smallint NOT NULL,
    corner smallint,
    circuit smallint,
    passage text
);

CREATE TABLE race_entry (
    id serial PRIMARY KEY,
    race_id integer NOT NULL REFERENCES race (id),
    bracket_number smallint,
    horse_number smallint,
    blood_id text NOT NULL,
    horse_name text,
    jockey_code text,
    jockey_code_before text,
    jockey_from_jc boolean NOT NULL DEFAULT false,
    trainer_code text,
    impost_kg numeric(4, 1),
    impost_kg_before numeric(4, 1),
    body_weight_kg smallint,
    body_weight_unmeasurable boolean NOT NULL DEFAULT false,
    weight_diff_sign text,
    weight_diff_kg smallint,
    abnormal_code text,
    abnormal_from_av boolean NOT NULL DEFAULT false,
    line_finish smallint,
    official_finish smallint,
    dead_heat boolean NOT NULL DEFAULT false,
    dead_heat_others smallint,
    finish_time_tenths integer,
    last3f_tenths integer,
    margin_code text,
    this_race_running_style text,
    confirmed_win_odds numeric(5, 1),
    confirmed_win_popularity smallint,
    UNIQUE (race_id, blood_id)
);

CREATE TABLE payout (
    race_id integer NOT NULL UNIQUE REFERENCES race (id),
    body bytea NOT NULL
);

CREATE TABLE odds_win_place (
    race_id integer NOT NULL REFERENCES race (id),
    data_kubun text NOT NULL,
    announced_at timestamp,
    horse_number smallint NOT NULL,
    win_odds numeric(5, 1),
    place_odds_low numeric(5, 1),
    place_odds_high numeric(5, 1),
    win_popularity smallint,
    place_popularity smallint,
    UNIQUE NULLS NOT DISTINCT (race_id, data_kubun, announced_at, horse_number)
);

CREATE TABLE odds_record (
    race_id integer NOT NULL REFERENCES race (id),
    kind text NOT NULL,
    data_kubun text NOT NULL,
    announced_at timestamp,
    body bytea NOT NULL,
    UNIQUE NULLS NOT DISTINCT (race_id, kind, data_kubun, announced_at)
);

CREATE TABLE jockey (code text PRIMARY KEY, short_name text, removed boolean);
CREATE TABLE trainer (code text PRIMARY KEY, short_name text);

CREATE TABLE breeding_horse (
    breeding_id text PRIMARY KEY,
    blood_id text,
    name text,
    sire_breeding_id text,
    dam_breeding_id text
);

CREATE TABLE strain (
    breeding_id text PRIMARY KEY REFERENCES breeding_horse (breeding_id),
    strain_id text,
    name text
);

CREATE TABLE horse (
    blood_id text PRIMARY KEY,
    name text,
    sex_code text,
    birth_date date,
    trainer_code text,
    sire_breeding_id text, dam_breeding_id text,
    sire_sire_breeding_id text, sire_dam_breeding_id text, dam_sire_breeding_id text, dam_dam_breeding_id text,
    sire_sire_sire_breeding_id text, sire_sire_dam_breeding_id text, sire_dam_sire_breeding_id text, sire_dam_dam_breeding_id text,
    dam_sire_sire_breeding_id text, dam_sire_dam_breeding_id text, dam_dam_sire_breeding_id text, dam_dam_dam_breeding_id text
);

CREATE TABLE offspring (
    blood_id text PRIMARY KEY,
    birth_date date,
    sire_breeding_id text, dam_breeding_id text,
    sire_sire_breeding_id text, sire_dam_breeding_id text, dam_sire_breeding_id text, dam_dam_breeding_id text,
    sire_sire_sire_breeding_id text, sire_sire_dam_breeding_id text, sire_dam_sire_breeding_id text, sire_dam_dam_breeding_id text,
    dam_sire_sire_breeding_id text, dam_sire_dam_breeding_id text, dam_dam_sire_breeding_id text, dam_dam_dam_breeding_id text
);

CREATE TABLE training_work (
    blood_id text NOT NULL,
    trained_on date NOT NULL,
    trained_at text NOT NULL,
    center_code text NOT NULL,
    kind_code text NOT NULL,
    course_code text,
    turn_code text,
    time4f integer, time3f integer, time2f integer, time1f integer,
    time1f_mid integer, time2f_mid integer, time3f_mid integer, time4f_mid integer,
    time5f_mid integer, time6f_mid integer, time7f_mid integer, time8f_mid integer,
    time5f integer,
    UNIQUE (blood_id, trained_on, trained_at, center_code, kind_code)
);

CREATE TABLE win5 (
    held_on date PRIMARY KEY,
    data_kubun text NOT NULL,
    sales bigint,
    carry_initial bigint,
    carry_balance bigint,
    refund boolean,
    failed boolean,
    no_winner boolean,
    cancel_yen bigint
);

CREATE TABLE win5_leg (
    held_on date NOT NULL REFERENCES win5 (held_on) ON DELETE CASCADE,
    leg_number smallint NOT NULL,
    racecourse_code text NOT NULL,
    meeting_round smallint NOT NULL,
    meeting_day smallint NOT NULL,
    race_number smallint NOT NULL,
    valid_amount bigint,
    PRIMARY KEY (held_on, leg_number)
);

CREATE TABLE win5_payout (
    held_on date NOT NULL REFERENCES win5 (held_on) ON DELETE CASCADE,
    horse_numbers smallint[] NOT NULL,
    payout_yen bigint NOT NULL,
    hits bigint NOT NULL
);

CREATE TABLE meeting_condition (
    held_on date NOT NULL,
    racecourse_code text NOT NULL,
    weather text,
    weather_at text,
    turf_going text,
    turf_going_at text,
    dirt_going text,
    dirt_going_at text,
    UNIQUE (held_on, racecourse_code)
);

CREATE TABLE import_file (
    file_token text PRIMARY KEY,
    loaded_through timestamp NOT NULL
);

CREATE TABLE fetch_time (latest_from_on date);

CREATE TABLE prediction_save (id serial PRIMARY KEY);
