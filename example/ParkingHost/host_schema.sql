-- The host's tables that the parking plug-in reads and writes, in their plainest form.
CREATE TABLE IF NOT EXISTS Locations (
    Id INTEGER PRIMARY KEY,
    name TEXT,
    splFld1 TEXT,
    splFld2 TEXT,
    splFld3 TEXT,
    is_deleted INTEGER DEFAULT 0
);

CREATE TABLE IF NOT EXISTS Items (
    Id INTEGER PRIMARY KEY,
    name TEXT,
    code TEXT,
    packing TEXT,
    group_Id INTEGER,
    is_deleted INTEGER DEFAULT 0
);

CREATE TABLE IF NOT EXISTS Item_groups (
    Id INTEGER PRIMARY KEY,
    group_name TEXT,
    packing_label TEXT,
    is_deleted INTEGER DEFAULT 0
);

CREATE TABLE IF NOT EXISTS Estimation_header (
    Branch_Id INTEGER,
    Head_Id INTEGER,
    bill_no TEXT,
    bill_dt TEXT,
    Loc_Id INTEGER,
    fld1 TEXT,
    fld2 TEXT,
    fld3 TEXT,
    fld4 TEXT,
    fld6 TEXT,
    fld7 TEXT,
    fld8 TEXT,
    fld9 TEXT,
    fld10 TEXT,
    splFld1 TEXT,
    splFld2 TEXT,
    splFld3 TEXT,
    net_amount NUMERIC,
    gby INTEGER,
    sales_bill_no TEXT
);

CREATE TABLE IF NOT EXISTS Estimation_details (
    Branch_Id INTEGER,
    Head_Id INTEGER,
    Loc_Id INTEGER,
    bill_no TEXT,
    bill_dt TEXT,
    Item_Id INTEGER,
    qty INTEGER,
    rate NUMERIC,
    mrp NUMERIC,
    amount NUMERIC,
    uom INTEGER,
    gby INTEGER
);

CREATE TABLE IF NOT EXISTS Users (
    Username TEXT,
    is_deleted INTEGER DEFAULT 0
);
