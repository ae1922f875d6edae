-- Customer database: the tables, columns and sequence that the programs read and write,
-- for all three flavours (KerRend: tulajdonos, raktar_mozgas*, bizonylatszoveg*;
-- TH_Szamla and Ber_Szamla: vallalat, szamla, tetel).

CREATE SEQUENCE nav_request_id_seq;

-- KerRend
CREATE TABLE tulajdonos (
    nev1 text, iszam text, telepules text, utca text, telefon text, adoszam text,
    aktivalt_verzio text, elesitett integer NOT NULL DEFAULT 0, adoszam_eu text NOT NULL DEFAULT '',
    adoszam_csoportos text NOT NULL DEFAULT '', kisadozo integer NOT NULL DEFAULT 0,
    alanyi_adomentes integer NOT NULL DEFAULT 0, szvt_tv_szerinti_telj integer NOT NULL DEFAULT 0,
    nav_loginname text, nav_password text, nav_xmlkey1 text, nav_xmlkey2 text,
    nav_invoice_environment integer NOT NULL DEFAULT 0, nav_afa_hatar integer NOT NULL DEFAULT 0,
    nav_kezdo_datum date NOT NULL DEFAULT '2018-07-01', nav_repeat_timer integer NOT NULL DEFAULT 0
);

CREATE TABLE penzeszkoz_nevek (
    bank_szamlaszam text, deviza_nev text, tipus integer, alapertelmezett integer
);

CREATE TABLE partner (
    kod serial PRIMARY KEY, adoszam text, orszag text NOT NULL DEFAULT '',
    afa_mentes_forgalom integer NOT NULL DEFAULT 0, afa_mentes_forgalom_eu integer NOT NULL DEFAULT 0,
    adoszam_ellenorizve timestamp, adoszam_ellenorzes_eredmenye text, adoszam_nemzetkozi_azonositas integer
);

CREATE TABLE raktar_mozgas_fej (
    kod serial PRIMARY KEY, datum date, ido time, bizonylatszam text, c_userid text,
    deviza_nev text NOT NULL DEFAULT 'HUF', deviza_arfolyam numeric NOT NULL DEFAULT 1,
    telj_datum date, fiz_hatarido date, fizetesmod_kod integer, bizonylat_fajta integer, kelte date,
    c_date date, c_time time,
    brutto_arbevetel_vegosszeg numeric, brutto_arbevetel_vegosszeg_huf numeric,
    netto_arbevetel_vegosszeg numeric, netto_arbevetel_vegosszeg_huf numeric,
    afa_arbevetel_vegosszeg numeric, afa_arbevetel_vegosszeg_huf numeric,
    netto_kedvezmeny numeric NOT NULL DEFAULT 0, netto_kedvezmeny_huf numeric NOT NULL DEFAULT 0,
    nav_kuldendo integer,
    sztornozott_bizonylat_kod integer NOT NULL DEFAULT 0, forras_bizonylat_kod integer NOT NULL DEFAULT 0,
    forras_bizonylat_fajta integer NOT NULL DEFAULT 0,
    afa_mentes_forgalom integer NOT NULL DEFAULT 0, afa_mentes_forgalom_eu integer NOT NULL DEFAULT 0,
    folyamatos integer NOT NULL DEFAULT 0, folyamatos_idoszak1 date, folyamatos_idoszak2 date
);

CREATE TABLE bizonylatszoveg_fej (
    fej_kod integer, partner_nev text, gyujtoszamla_formatum_szallito integer NOT NULL DEFAULT 0,
    partner_orszag text, partner_iszam text, partner_telepules text, partner_cim text,
    partner_adoszam text NOT NULL DEFAULT '', partner_adoszam_csoportos text NOT NULL DEFAULT '',
    kiallito_sorok text NOT NULL DEFAULT ''
);

CREATE TABLE raktar_mozgas (
    kod serial PRIMARY KEY, fej_kod integer, afakulcs integer, tetel_tipus integer NOT NULL DEFAULT 0,
    mennyiseg numeric, netto_egysegar numeric, netto_egysegar_huf numeric,
    netto_arbevetel numeric, netto_arbevetel_huf numeric, brutto_arbevetel numeric, brutto_arbevetel_huf numeric,
    mennyiseg_szamlazva numeric NOT NULL DEFAULT 0, szallito_szama text NOT NULL DEFAULT '',
    szallitos_tetel_kod integer NOT NULL DEFAULT 0, csak_fobizonylat_tetel integer NOT NULL DEFAULT 0,
    mee_kod integer, eredeti_szallito_telj_datum date, ekaer_szam text NOT NULL DEFAULT '',
    fobizonylaton_nem_jelenik_meg integer NOT NULL DEFAULT 0
);

CREATE TABLE bizonylatszoveg (
    sor_kod integer, nev text, sor2 text, sor3 text, sor4 text, tetel_azonosito_kod text, mee text,
    afa_leiras text, nev_teljes text, szoveges_kod text
);

CREATE TABLE afa_kulcs (
    kod integer PRIMARY KEY, afakulcs numeric, mentes integer NOT NULL DEFAULT 0,
    forditott_adozas integer NOT NULL DEFAULT 0, targyi_adomentes integer NOT NULL DEFAULT 0
);

CREATE TABLE fizetesmod (
    kod integer PRIMARY KEY, keszpenzes integer NOT NULL DEFAULT 0, bankkartya integer NOT NULL DEFAULT 0,
    halasztott_fizetesu integer NOT NULL DEFAULT 0
);

CREATE TABLE mennyisegi_egyseg (kod integer PRIMARY KEY, lang_0000040e text, nav_code text);

CREATE TABLE wsh_co_country (ctr_name text, ctr_country_code text);

-- TH_Szamla and Ber_Szamla
CREATE TABLE vallalat (
    va_nev text, va_varos text, va_cim text, va_tel text, va_adosz text, va_banksz text, aktivalt_verzio text,
    nav_loginname text, nav_password text, nav_xmlkey1 text, nav_xmlkey2 text,
    nav_invoice_environment integer NOT NULL DEFAULT 0, nav_afa_hatar integer NOT NULL DEFAULT 0,
    nav_kezdo_datum date NOT NULL DEFAULT '2018-07-01', nav_repeat_timer integer NOT NULL DEFAULT 0
);

CREATE TABLE szamla (
    kod serial PRIMARY KEY, szamla_bizonylatszam text, szamla_datum date, szamla_teljdatum date,
    szamla_fizhatdatum date, szamla_fizmodkod text, szamla_brutto numeric, szamla_afa numeric,
    nav_kuldendo integer, szamla_sztornobizonylat text, szamla_sztornozo boolean NOT NULL DEFAULT false,
    szamla_idoszak1 date, szamla_idoszak2 date, szamla_partnernev text,
    szamla_partnerpiszam text, szamla_partneriszam text, szamla_partnertelepules text, szamla_partnerutca text,
    szamla_partneradoszam text NOT NULL DEFAULT '', szamla_partneradoszam_cs text NOT NULL DEFAULT ''
);

CREATE TABLE tetel (
    tetel_kod serial, fej_kod integer, tetel_szamla_kod integer, tetel_bizonylatszam text,
    tetel_szolgtetel integer, tetel_nev text, tetel_csoportnev text, tetel_tetelazon text,
    tetel_mennyiseg numeric, tetel_meenev text, tetel_egysegar numeric, tetel_osszeg numeric,
    tetel_afa numeric, tetel_afakulcs numeric, tetel_datum1 text
);

CREATE TABLE altkod (t_elotag text, t_kod text, t_nev text);

CREATE TABLE fizetesmodtorzs (kod integer PRIMARY KEY, fizetesmod text);

CREATE TABLE szlaszov (key integer PRIMARY KEY, mee text, nav_code text);

CREATE TABLE szolgtetel (kod integer PRIMARY KEY, mee text, nav_code text);

-- The link's own tables, shared by all flavours
CREATE TABLE nav_invoices (
    fej_kod integer, transaction_id text, send_timestamp timestamp, invoice_status text,
    inv_request bytea, inv_response bytea, inv_stat_response bytea, query_timestamp timestamp,
    warn_error_codes text, abort_error_codes text,
    deleted_trans integer NOT NULL DEFAULT 0, fendalor_log integer NOT NULL DEFAULT 0
);

CREATE TABLE nav_hiba (esemeny_timestamp timestamp, hiba text);

CREATE TABLE _currentip_nav (
    local_ip text, connect_date date, connect_time time, lastsign_date date, lastsign_time time,
    comm_start timestamp
);
