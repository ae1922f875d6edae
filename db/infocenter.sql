-- Central support database InfoCenter_Data: the programs' heartbeat, copied aborted invoices and errors.

CREATE TABLE kr_2007_nav_kliens_info (adoszam text, nev text, utolso_mukodes timestamp);

CREATE TABLE kr_2007_nav_szamla_kuldes (
    fej_kod integer, adoszam text, bizonylatszam text, letrejott_datum timestamp, letrejott_ido timestamp,
    bizonylat_fajta integer, transaction_id text, invoice_status text, query_timestamp timestamp,
    inv_stat_response bytea
);

CREATE TABLE kr_2007_nav_hiba (adoszam text, esemeny_timestamp timestamp, nev text, hiba text);
