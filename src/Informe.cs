/*
 * Builds a fumigation report as a tree of anonymous objects from SQL rows. Construir loads the
 * fumigation, plant, chamber, type and data rows, plus the history of the fumigation it derives
 * from. It then makes several passes over that date-ordered history: dose and temperature at valve
 * opening, cylinder weights and injection times, sensor readings with the minimum temperature,
 * concentrations, and one message per event. Event codes map to text through fixed arrays indexed
 * by code minus a base, the same mapping CatalogoEventos lists. Temperatures are read in tenths of
 * a degree, with 555 and -555 treated as non-readings.
 */
using System.Data;
using Dapper;
using FumWeb;
using Microsoft.Data.SqlClient;

internal static class Informe
{
    /// <summary>
    /// Lists event codes with their text: array index i, starting at 1 so "sin evento" is skipped,
    /// becomes code base+i with its first letter uppercased. For example, PendI[2] gives code 102
    /// "Peso inicial cilindro".
    /// </summary>
    public static object CatalogoEventos(){var l=new List<object>();void Agregar(int baseCode,string[]arr,string pref=""){for(int i=1;i<arr.Length;i++){string s=pref+arr[i];l.Add(new{c=baseCode+i,t=char.ToUpper(s[0])+s.Substring(1)});}}
    Agregar(100,PendI); Agregar(200,PendNr); Agregar(1000,EfectosW); Agregar(2000,EfectosE); Agregar(3000,Efectos);
    return l;}
    /// <summary>
    /// Converts epoch seconds to server local time; every report date goes through here, so output
    /// follows the machine's time zone.
    /// </summary>
    public static DateTime ADate(long epoch)=>DateTimeOffset.FromUnixTimeSeconds(epoch).LocalDateTime;
    static readonly string[] Meses={"Ene","Feb","Mar","Abr","May","Jun","Jul","Ago","Sep","Oct","Nov","Dic"};
    /// <summary>
    /// Sensor columns in history rows; the order must match the sensores labels P1–P15, A1, A2 in
    /// the result, because temperaturas lists are positional.
    /// </summary>
    public static readonly string[] Analogos={"pulpa1","pulpa2","pulpa3","pulpa4","pulpa5","pulpa6","pulpa7","pulpa8","pulpa9","pulpa10","pulpa11","pulpa12","pulpa13","pulpa14","pulpa15","ambiente1","ambiente2"};
    /// <summary>
    /// Columns in fum_fumigaciondatos holding manually entered temperatures; the name minus its
    /// first character is shown as the inspection point.
    /// </summary>
    static readonly string[] Inspector={"tamb","tppa1","tppa2","tppa3","tppa4","tppa5"};
    /// <summary>
    /// Text for codes 100–199 (index = code minus 100) and 0–99 (index = code); indexes are the
    /// event numbers, so entries must not be reordered or removed.
    /// </summary>
    static readonly string[] PendI=new[]{"sin evento","inicio proceso","Peso inicial cilindro","Peso final cilindro","lectura normal cada 10 min","Detener ventilador.","Ingresar concentraciones N° 1","Ingresar concentraciones N° 2","Ingresar concentraciones N° 3","Ingresar concentraciones N° 4","Ingresar concentraciones N° 5","Fin proceso de inyeccion","lectura normal inyeccion (ARCAICO)","timeout (fumigacion desierta)","Requiere reinyeccion","Preparar fumiscopio para lectura","Temperatura cercana al valor de anulacion","No hechos.","Tiempo de fumigación finalizado.","Fumigacion Iniciada","inyectado adicional","Permitir Abortar","Fin del proceso de fumigación"};
    /// <summary>
    /// Text for codes 200–299, parallel by index to PendI.
    /// </summary>
    static readonly string[] PendNr=new[]{"sin evento","No registrado :Inicio Proceso","No registrado :Peso inicial cilindro","No registrado :Peso final cilindro","Posible corte de energia durante este tiempo","Posible corte de energia durante este tiempo","No se ingreso concentraciones N° 1","No se ingreso concentraciones N° 2","No se ingreso concentraciones N° 3","No se ingreso concentraciones N° 4","No se ingreso concentraciones N° 5","No registrado :Fin proceso de inyeccion","Posible corte de energia durante este tiempo","No registrado :timeout.","No registrado :Requiere reinyeccion.","Preparar fumiscopio para lectura","Temperatura cercana al valor de anulacion","No hechos.","Fumigacion no terminada correctamente.","No registrado :fumigacion Iniciada","No registrado :inyectado adicional","Permitir abortar","Fin del Proceso de fumigacion"};
    /// <summary>
    /// Text for codes 3000–3999; 3003 (index 3, valve opened) and 3006 (index 6, valve closed)
    /// drive the injection calculations.
    /// </summary>
    static readonly string[] Efectos=new[]{"sin evento","dumper abierto","ventilador operando","válvula inyección abierta","dumper cerrado","ventilador detenido, encienda ventilador","válvula inyección cerrada.","temperatura bajo rango minimo.","temperatura ambiente baja","temperatura evaporador baja","temperatura pulpa desconectada","temperatura ambiente desconectada","temperatura evaporador desconectada","precaucion :temperatura cercana al rango inferior","cambio de dosis","precaucion :temperatura cercana a valor de anulacion"};
    static readonly string[] EfectosE=new[]{"sin evento","apertura de dumper improcedente","ventilador operando","re-inyección improcedente, cierre válvula","dumper cerrado","ventilador detenido, encienda ventilador","válvula inyección cerrada.","temperatura bajo rango minimo.","temperatura ambiente baja","temperatura evaporador baja","temperatura pulpa desconectada","temperatura ambiente desconectada","temperatura evaporador desconectada","precaucion :temperatura cercana al rango inferior","cambio de dosis","precaucion :temperatura cercana a valor de anulacion"};
    /// <summary>
    /// Static initializers run in textual order, so Efectos must stay declared above this line.
    /// Index 1 becomes "advertencia :dumper abierto" for code 1001.
    /// </summary>
    static readonly string[] EfectosW=Efectos.Select((s,i)=>i==0?s:"advertencia :"+s).ToArray();

    /// <summary>
    /// Day, Spanish month abbreviation from Meses, and two-digit year, joined by hyphens.
    /// </summary>
    static string FechaCorta(long e){var d=ADate(e);return d.ToString("dd")+"-"+Meses[d.Month-1]+"-"+d.ToString("yy");}
    static string FechaLarga(long e)=>FechaCorta(e)+" "+ADate(e).ToString("HH:mm:ss");
    static string Hora(long e)=>ADate(e).ToString("HH:mm:ss");
    static string Iso(long e)=>ADate(e).ToString("yyyy-MM-ddTHH:mm:ss");
    static long L(IDictionary<string,object>r,string k)=>r.TryGetValue(k,out var v)&&v!=null?Convert.ToInt64(v):0;
    static int I(IDictionary<string,object>r,string k)=>(int)L(r,k);
    static decimal D(IDictionary<string,object>r,string k)=>r.TryGetValue(k,out var v)&&v!=null?Convert.ToDecimal(v):0;
    static string S(IDictionary<string,object>r,string k)=>r.TryGetValue(k,out var v)&&v!=null?v.ToString().Trim():"";
    /// <summary>
    /// Dapper rows expose IDictionary&lt;string,object&gt;; copying them into an OrdinalIgnoreCase
    /// dictionary with DBNull turned into null lets the readers use lowercase names whatever the
    /// column casing.
    /// </summary>
    static IDictionary<string,object>Fila(object o)=>((IDictionary<string,object>)o).ToDictionary(k=>k.Key,k=>k.Value is DBNull?null:k.Value,StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Dose per rangodosis index for each tipodosis; index 0 is always 0 and unknown types use the
    /// 11-entry default. Example: tipo 4 with rangodosis 3 gives 48.
    /// </summary>
    static int[]Rangos(int tipoDosis)=>tipoDosis switch{2=>new[]{0,64,64},3=>new[]{0,48,48},4=>new[]{0,56,56,48,48},5=>new[]{0,192,192,160,160,72,72,56,56,40,40},6=>new[]{0,56,56},7=>new[]{0,64,64},1=>new[]{0,32,32},_=>new[]{0,64,64,48,48,40,40,32,32,24,24}};
    /// <summary>
    /// Example: 2.25 becomes 2.3 and -2.25 becomes -2.3.
    /// </summary>
    static decimal Dec1(decimal v)=>Math.Round(v,1,MidpointRounding.AwayFromZero);
    /// <summary>
    /// Invariant culture keeps '.' as the separator; 12.0 prints "12" and 3.5 prints "3.5".
    /// </summary>
    static string Gr(decimal v)=>v.ToString("0.#",System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>
    /// Returns null for an unknown id; otherwise the property names of the returned object are what
    /// report consumers read.
    /// </summary>
    public static async Task<object?> Construir(SqlConnection db,long id)
    {
        var fumO=await db.QuerySingleOrDefaultAsync("select * from fum_fumigacion where id=@id",new{id});
        if(fumO==null)return null;
        // History is read by derivada: derivada_de when non-null and nonzero, otherwise this id,
        // so a derived fumigation reports its source's history.
        dynamic fum=Fila(fumO);long derivada=(long)(fum["derivada_de"]!=null?L(fum,"derivada_de"):id); if(derivada==0)derivada=id;
        dynamic planta=Fila(await db.QuerySingleAsync("select * from fum_planta where id=1"));
        var camO=await db.QuerySingleOrDefaultAsync("select * from fum_camara where id=@c",new{c=I(fum,"camara")});
        // Missing rows become empty dictionaries so later reads return 0 or "".
        dynamic cam=camO!=null?Fila(camO):new Dictionary<string,object>();
        var tipoO=await db.QuerySingleOrDefaultAsync("select * from fum_tipofumigacion where id=@t",new{t=I(fum,"tipofumigacion")});
        dynamic tipo=tipoO!=null?Fila(tipoO):new Dictionary<string,object>();
        var datosO=await db.QuerySingleOrDefaultAsync("select * from fum_fumigaciondatos where fumigacion=@id",new{id});
        dynamic datos=datosO!=null?Fila(datosO):new Dictionary<string,object>();
        // Ordering by fecha then id makes hist[0] the first event and hist[^1] the last, and fixes
        // the order every later pass relies on.
        var hist=(await db.QueryAsync("select * from fum_historial where id_fumigacion=@d order by fecha, id",new{d=derivada})).Select(Fila).ToList();
        decimal m3=(decimal)D(cam,"metroscuadrados");
        var rangos=Rangos(I(fum,"tipodosis"));
        // Zero when there is no history; inicio and fin then become "".
        long finicial=hist.Count>0?L(hist[0],"fecha"):0;long ffinal=hist.Count>0?L(hist[^1],"fecha"):0;
        var insp=new List<object>();decimal manualMin=555;string manualNombre="";int tempInspMin=555;
        // Inspection values of 0 or 555 count as not entered and become null. tempInspMin keeps
        // the minimum in tenths for the dose block, and manualMin keeps it for the minimum text,
        // with manualNombre such as "ppa3" for tppa3.
        foreach(var c in Inspector){int t=I(datos,c);bool nr=t==555||t==0;insp.Add(new{n=c,t=nr?(int?)null:t});if(!nr){if(t<tempInspMin)tempInspMin=t;if((decimal)t<manualMin){manualMin=t;manualNombre=c.Substring(1);}}}
        // Converts to degrees: 123 becomes 12.3; with no entries it stays 55.5.
        manualMin/=10;
        // inyeccion consolidada
        var h3003=hist.Where(h=>I(h,"eventid")==3003).ToList();
        object? conIni=null,conFin=null;
        if(h3003.Count>0)
        {
            int rd=I(h3003[0],"rangodosis");
            // Lowest sensor value at the first valve opening: values at or below -500 are skipped,
            // and 555 never beats the starting 555, so both non-readings fall out.
            int tmin=555;foreach(var c in Analogos){int t=I(h3003[0],c);if(t>-500 && t<tmin)tmin=t;}
            if(tempInspMin<tmin)tmin=tempInspMin;
            // A rangodosis outside the table gives dose 0.
            int dosisIni=rd<rangos.Length?rangos[rd]:0;
            long inifecha=L(h3003[0],"fecha");
            // masa = ceil(dose·m3/100)/10; dose 48 with m3 33 gives 1584/100 = 15.84, ceiling 16,
            // so masa is 1.6.
            conIni=new{dosis=dosisIni,temperatura=(decimal)tmin/10,fecha=FechaLarga(inifecha),masa=Math.Ceiling((decimal)dosisIni*m3/100)/10};
            var cambio=h3003.Where(h=>I(h,"rangodosis")!=rd).ToList();
            // If a later opening has a different rangodosis, the first such opening supplies the
            // final values. Otherwise every opening has fecha ≥ inifecha, so f0 is the first
            // opening again and final equals inicial.
            var fin=cambio.Count>0?cambio:h3003.Where(h=>L(h,"fecha")>=inifecha).ToList();
            var f0=fin[0];
            tmin=555;foreach(var c in Analogos){int t=I(f0,c);if(t>-500 && t<tmin)tmin=t;}
            // The inspection minimum lowers the final temperature only when the dose never
            // changed.
            if(tempInspMin<tmin && cambio.Count==0)tmin=tempInspMin;
            int rf=I(f0,"rangodosis");
            int dosisFin=rf<rangos.Length?rangos[rf]:0;
            conFin=new{dosis=dosisFin,temperatura=(decimal)tmin/10,fecha=FechaLarga(L(f0,"fecha")),masa=Math.Ceiling((decimal)dosisFin*m3/100)/10};
        }
        // inyeccion y reinyeccion consolidadas
        long fechaReiny=hist.Where(h=>I(h,"eventid")==120).Select(h=>L(h,"fecha")).FirstOrDefault();
        // Four slots per array: 0 and 1 for injection, 2 and 3 for reinjection; fechaReiny is the
        // first event 120 date, or 0 when there is none.
        var pesoIni=new Bal[4];var pesoFin=new Bal[4];var fIni=new long[4];var fFin=new long[4];int ci=0,cf=0;
        foreach(var h in hist.Where(h=>I(h,"eventid")==102||I(h,"eventid")==103))
        {
            long f=L(h,"fecha");var reg=new Bal(L(h,"id"),D(h,"pesoinyeccion"));
            // If an event comes after reinjection while only slot 0 is filled, slot 1 is skipped.
            // One 102 before and one after land in slots 0 and 2; with none before, a later one
            // takes slot 0; events past four are dropped.
            if(I(h,"eventid")==102){if(fechaReiny<f && fechaReiny!=0 && ci==1)ci++;if(ci<4)pesoIni[ci]=reg;ci++;}
            else {if(fechaReiny<f && fechaReiny!=0 && cf==1)cf++;if(cf<4)pesoFin[cf]=reg;cf++;}
        }
        ci=0;cf=0;
        foreach(var h in hist.Where(h=>I(h,"eventid")==3003||I(h,"eventid")==3006))
        {
            long f=L(h,"fecha");
            // Same slotting for valve opening (3003) and closing (3006) times.
            if(I(h,"eventid")==3003){if(fechaReiny<f && fechaReiny!=0 && ci==1)ci++;if(ci<4)fIni[ci]=f;ci++;}
            else {if(fechaReiny<f && fechaReiny!=0 && cf==1)cf++;if(cf<4)fFin[cf]=f;cf++;}
        }
        // When a phase has one closing, that closing also serves as the phase's end time.
        if(fFin[1]==0)fFin[1]=fFin[0];if(fFin[3]==0)fFin[3]=fFin[2];
        // Consumption is initial minus final weight per slot, with empty slots counting 0: 45.3
        // and 12.1 in slot 0 with slot 1 empty gives 33.2.
        decimal totIny=Dec1(PesoDe(pesoIni,0)-PesoDe(pesoFin,0)+PesoDe(pesoIni,1)-PesoDe(pesoFin,1));
        decimal totRe=Dec1(PesoDe(pesoIni,2)-PesoDe(pesoFin,2)+PesoDe(pesoIni,3)-PesoDe(pesoFin,3));
        var inyeccion=new{pesoInyeccion=pesoIni,pesoReinyeccion=pesoFin,tiempoInyeccionInicial=FechaONula(fIni[0]),tiempoInyeccionFinal=FechaONula(fFin[1]),tiempoReinyeccionInicial=FechaONula(fIni[2]),tiempoReinyeccionFinal=FechaONula(fFin[3]),totalPesoInyeccion=totIny,totalPesoReinyeccion=totRe,totalPesoConsumido=totIny+totRe};
        // lecturas y temperatura minima
        var lecturas=new List<object>();
        decimal minT=5555;string minF="",minH="",minS="";
        foreach(var h in hist.Where(h=>I(h,"eventid")==22||I(h,"eventid")==101||I(h,"eventid")==104||I(h,"eventid")==122||I(h,"eventid")>=1000))
        {
            var temps=new List<int>();
            // temperaturas keep raw tenths, including 555 and -555; only other values compete for
            // the minimum, and strict < keeps the earliest reading on ties.
            for(int k=0;k<Analogos.Length;k++){int t=I(h,Analogos[k]);temps.Add(t);if(t!=555 && t!=-555 && (decimal)t/10<minT){minT=(decimal)t/10;minF=FechaCorta(L(h,"fecha"));minH=Hora(L(h,"fecha"));minS=Analogos[k];}}
            // A raw 256 maps to AB for valve and dumper or EN for the fan; any other value maps to
            // CE or AP.
            lecturas.Add(new{id=L(h,"id"),fechaHoraIso=Iso(L(h,"fecha")),fechaIso=FechaCorta(L(h,"fecha")),hora=Hora(L(h,"fecha")),eventId=I(h,"eventid"),temperaturas=temps,valvula=I(h,"valvula")!=256?"CE":"AB",ventilador=I(h,"ventilador")!=256?"AP":"EN",dumper=I(h,"dumper")!=256?"CE":"AB"});
        }
        // The sensor minimum is used when it exists and is not above the inspection minimum, so
        // ties go to the sensor. With neither source, the text shows 55.5 and an empty name.
        string tminTexto=(minT<=manualMin)&&minT!=5555?$"{Gr(minT)} (°C) el : {minF} {minH}    en el sensor {minS}":$"{Gr(manualMin)} (°C) el : {FechaLarga(finicial)}  en el ingreso por insp. {manualNombre}";
        // concentraciones
        int nMed=I(cam,"mediciones_concentraciones");if(nMed<1||nMed>6)nMed=5;
        // Values outside 1–6 become 5; nMed sets both the names taken and the concentracion
        // columns read per measurement.
        var nombresConc=new[]{"Pta.","Med.","Fdo.","Int.Pta.","Int.Fdo.","Extra"}.Take(nMed).ToArray();
        var conc=new List<object>();
        // OrderBy is stable, so rows with the same event id keep their date order.
        foreach(var h in hist.Where(h=>I(h,"eventid")>=106 && I(h,"eventid")<=110).OrderBy(h=>I(h,"eventid")))
        {
            // equipo is split on '|'; a second part of "2" means Operador, and anything else or no
            // second part means Inspector.
            var partes=S(h,"equipo").Split('|');
            conc.Add(new{id=L(h,"id"),fechaHoraIso=Iso(L(h,"fecha")),fechaIso=FechaCorta(L(h,"fecha")),hora=Hora(L(h,"fecha")),valores=Enumerable.Range(1,nMed).Select(i=>I(h,"concentracion"+i)).ToList(),tipo=partes[0],genero=partes.Length>1 && partes[1]=="2"?"Operador":"Inspector"});
        }
        // mensajes
        var alarmas=new List<object>();var balon=0;
        foreach(var h in hist)
        {
            int ev=I(h,"eventid");long f=L(h,"fecha");decimal peso=D(h,"pesoinyeccion");
            string? msg=null;
            // Codes 100–199 and 0–99 (except 4) index PendI; a code matching no branch leaves msg
            // null and the row is skipped.
            int e=ev>=100 && ev<=199?ev-100:(ev>=0 && ev<=99 && ev!=4?ev:-1);
            if(ev>=100 && ev<=199 || (ev>=0 && ev<=99 && ev!=4))
            {
                msg=e<PendI.Length?PendI[e]:"";
                // All six columns are compared whatever nMed is, and an absent column reads as 0;
                // values 1200 and 150 give a spread of 1050, which appends the note.
                if(e>=6 && e<=10){var med=Enumerable.Range(1,6).Select(i=>I(h,"concentracion"+i)).ToArray();int maxD=0;foreach(var a in med)foreach(var b in med)maxD=Math.Max(maxD,Math.Abs(a-b));if(maxD>999)msg+=$" (concentracion difiere en mas de {maxD} g/m3)";}
                // balon numbers initial weights: a second cylinder of 12.5 gives "Peso inicial
                // cilindro 2 : 12.5 Kg.", prefixed "Re-inyeccion " after fechaReiny.
                if(e==2){balon++;msg+=$" {balon} : {Gr(peso)} Kg.";if(fechaReiny!=0 && f>fechaReiny)msg="Re-inyeccion "+msg;}
                // The final weight reuses the current count, pairing it with the latest initial
                // weight.
                if(e==3){msg+=$" {balon} : {Gr(peso)} Kg.";if(fechaReiny!=0 && f>fechaReiny)msg="Re-inyeccion "+msg;}
                // The weight is negated: a stored -3.5 prints "3.5 Kg.".
                if(e==20)msg+=" "+Gr(-peso)+" Kg.";
            }
            else if(ev>=200 && ev<=299)msg=ev-200<PendNr.Length?PendNr[ev-200]:"";
            else if(ev>=1000 && ev<=1999)msg=ev-1000<EfectosW.Length?EfectosW[ev-1000]:"";
            else if(ev>=2000 && ev<=2999)msg=ev-2000<EfectosE.Length?EfectosE[ev-2000]:"";
            else if(ev>=3000 && ev<=3999)msg=ev-3000<Efectos.Length?Efectos[ev-3000]:"";
            if(msg==null)continue;
            // An index past its array gives "", and the event is still listed with empty text.
            if(msg.Length>0)msg=char.ToUpper(msg[0])+msg.Substring(1);
            alarmas.Add(new{id=L(h,"id"),fecha=FechaCorta(f),hora=Hora(f),fechaIso=Iso(f),eventId=ev,masa=peso,texto=msg});
        }
        // idReal keeps the last five digits (1200345 gives 345); informe stamps the current time.
        return new
        {
            id=id,idReal=id%100000L,derivadaDe=derivada,
            titulo=S(planta,"tituloreporte1"),subtitulo=S(planta,"tituloreporte2"),
            camara=I(fum,"camara"),camaraNombre=S(cam,"nombre"),metrosCuadrados=m3,
            tipoFumigacion=I(fum,"tipofumigacion"),
            tipoFumigacionOficial=S(tipo,"nombreoficial"),
            inicio=finicial==0?"":FechaLarga(finicial),
            fin=ffinal==0?"":FechaLarga(ffinal),
            informe=FechaLarga(DateTimeOffset.Now.ToUnixTimeSeconds()),
            inicial=conIni,
            final=conFin,
            inyeccion,
            inspeccion=insp,
            productos=new{producto1=S(datos,"producto1"),pallets1=I(datos,"pallets1"),cajas1=I(datos,"cajas1"),procedencia1=S(datos,"procedencia1"),origen1=S(datos,"origen1"),destino1=S(datos,"destino1"),certificado1Ini=S(datos,"certificado1_ini"),certificado1Fin=S(datos,"certificado1_fin"),certificado2Ini=S(datos,"certificado2_ini"),certificado2Fin=S(datos,"certificado2_fin"),inspector=S(datos,"inspector"),operador=S(datos,"operador"),duracion=I(datos,"duracion")},
            sensores=new[]{"P1","P2","P3","P4","P5","P6","P7","P8","P9","P10","P11","P12","P13","P14","P15","A1","A2"},
            lecturas,
            tempMinTexto=tminTexto,
            nombresConcentracion=nombresConc,
            mediciones=conc,
            mensajes=alarmas
        };
    }
    /// <summary>
    /// An unfilled slot counts as 0.
    /// </summary>
    static decimal PesoDe(Bal[]a,int i)=>a[i]?.peso??0;
    /// <summary>
    /// A time of 0 means none was recorded and becomes null.
    /// </summary>
    static string? FechaONula(long e)=>e==0?null:FechaLarga(e);
}
