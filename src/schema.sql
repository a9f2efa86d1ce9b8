-- Tablas que lee y escribe FumWeb (T-SQL).
create table fum_planta (id int primary key, tituloreporte1 nvarchar(100), tituloreporte2 nvarchar(100));
create table fum_camara (id int primary key, nombre nvarchar(50), metroscuadrados decimal(10,2), mediciones_concentraciones int);
create table fum_tipofumigacion (id int primary key, nombreoficial nvarchar(100), tipodosis int, duracion int);
create table fum_fumigacion (id bigint primary key, derivada_de bigint, camara int, tipofumigacion int, estadofumigacion int, tipodosis int);
create table fum_fumigaciondatos (fumigacion bigint primary key, certificado1_ini nvarchar(20), certificado1_fin nvarchar(20),
    certificado2_ini nvarchar(20), certificado2_fin nvarchar(20), producto1 nvarchar(50), procedencia1 nvarchar(50), origen1 nvarchar(50),
    destino1 nvarchar(50), operador nvarchar(50), inspector nvarchar(50), pallets1 int, cajas1 int,
    tamb int, tppa1 int, tppa2 int, tppa3 int, tppa4 int, tppa5 int, duracion int);
create table fum_historial (id bigint identity(1,1) primary key, id_fumigacion bigint, fecha bigint, eventid int,
    pulpa1 int, pulpa2 int, pulpa3 int, pulpa4 int, pulpa5 int, pulpa6 int, pulpa7 int, pulpa8 int, pulpa9 int, pulpa10 int,
    pulpa11 int, pulpa12 int, pulpa13 int, pulpa14 int, pulpa15 int, ambiente1 int, ambiente2 int, evaporador int,
    dumper int, ventilador int, valvula int, concentracion1 int, concentracion2 int, concentracion3 int, concentracion4 int,
    concentracion5 int, concentracion6 int, rangodosis int, pesoinyeccion decimal(10,2), equipo nvarchar(20));
insert into fum_planta (id, tituloreporte1, tituloreporte2) values (1, '', '');
create table Clientes (CLIENTECODIGO int primary key, NOMBRE nvarchar(100), PRODUCTO nvarchar(100));
create table Pesajes (INDICE int identity(1,1) primary key, PID int, LOTE int, CODIGO_PESAJE int, CLIENTECODIGO int, BALANZA int,
    PESO_FG int, PESO float, OSM int, NOM_OSM nvarchar(100), MARCA float, FORM_CARGA int, USACONFIGCLIENTE int, BANDERA_1 int,
    OBSERVACIONES nvarchar(500), FECHA_DESPACHO datetime, FECHA_INICIO datetime);
create table Tbal (BALANZA int, PID int, LOTE int, CODIGO_PESAJE int, CLIENTECODIGO int, OSM int, MARCA float, PESO float);
