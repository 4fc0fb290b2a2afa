-- Central control database (PostgreSQL).

create table plcsetting (
    plcno          varchar(50) primary key,
    plcaddress     varchar(50) not null,          -- DB1.DBW0, DB1.DBB100, DB1.DBX4.0
    plcdatatype    int not null,                  -- 1 DBW, 2 DBB, 3 DBX
    plcvaluelength int not null
);

create table linecatcharea (
    id          serial primary key,
    areano      varchar(20) not null,
    areatype    int not null,                     -- 4 storage, 5 empty carts
    lineno      varchar(20) not null,
    maxnumber   int not null default 0,
    materialno  varchar(50) not null default '',
    materialnm  varchar(200) not null default ''
);

create table nodesetting (
    id              serial primary key,
    nodeno          varchar(20) not null,
    nodedesc        varchar(100) not null default '',
    localthriftip   varchar(50) not null default '',
    localthriftport int not null default 0,
    linecatchareaid int references linecatcharea(id),
    plcsetting1     varchar(50) references plcsetting(plcno),
    plcsetting2     varchar(50) references plcsetting(plcno),
    plcsetting3     varchar(50) references plcsetting(plcno),
    plcsetting4     varchar(50) references plcsetting(plcno),
    plcsetting5     varchar(50) references plcsetting(plcno)
);

create table materialinfo (
    materialno  varchar(50) primary key,
    materialnm  varchar(200) not null default ''
);

create table materialbom (
    id              serial primary key,
    materialno      varchar(50) not null,        -- the product
    childmaterialno varchar(50) not null
);

create table orderplan (
    id             serial primary key,
    orderid        varchar(50),
    orderno        varchar(50),
    timeorderno    varchar(50),
    productcode    varchar(50),
    productdesc    varchar(200),
    factoryno      varchar(50),
    matcode        varchar(50),
    matdesc        varchar(200),
    amount         int not null default 0,
    line           varchar(20),
    orderstartdate timestamp,
    orderenddate   timestamp,
    plantype       int not null default 0,
    planorder      int not null default 0,
    planstate      int not null default 0,
    planstarttime  timestamp,
    upamount       int not null default 0,
    downamount     int not null default 0
);

create table carrealinfo (
    id              serial primary key,
    carno           varchar(20) not null,
    locatorid       int not null default 0,
    locatornodeid   int not null default 0,
    currnodeid      int not null default 0,
    optdt           timestamp,
    outlocatordt    timestamp,
    number          int not null default 0,
    hadnumber       int not null default 0,
    isover          int not null default 0,
    isoutlocator    int not null default 0,
    isprooutlocator int not null default 0,
    lineareano      varchar(20),
    materialno      varchar(50),
    materialbarno   varchar(100),
    offmaterialid   int not null default 0
);

create table carhistory (
    id            serial primary key,
    carno         varchar(20) not null,
    locatorid     int not null default 0,
    locatornodeid int not null default 0,
    currnodeid    int not null default 0,
    number        int not null default 0,
    hadnumber     int not null default 0,
    createtime    timestamp not null default now()
);

create table carmaterial (
    id            serial primary key,
    carno         varchar(20),
    materialno    varchar(50),
    materialbarno varchar(100),
    isdeleted     boolean not null default false
);

create table carproduct (
    id         serial primary key,
    carno      varchar(20),
    productno  varchar(50),
    productnm  varchar(200),
    createtime varchar(50),
    isdeleted  boolean not null default false
);

create table uplinescancar (
    id              serial primary key,
    carno           varchar(20),
    materialno      varchar(50),
    materialbarcode varchar(100),
    number          int not null default 0,
    lineno          varchar(20),
    createtime      timestamp not null default now()
);

create table offlinemateriallist (
    id           serial primary key,
    materialno   varchar(50),
    materialdes  varchar(200),
    productbarno varchar(100),
    carcode      varchar(20),
    number       int not null default 0,
    isover       int not null default 0,
    isdeleted    int not null default 0,
    leftnodata   int not null default 0,
    rightnodata  int not null default 0,
    createtime   timestamp not null default now()
);

create table systemlog (
    id         serial primary key,
    nodeno     varchar(100),
    carno      varchar(20),
    locatorid  int,
    createtime timestamp not null default now()
);
