// Script que se inyecta en el portal de CFDI del SAT (LoadXmlSat.LoadScriptFile).
// clickLoad500XmlSat lo llama el boton "Descargar XML" (ControlsPortalSAT) con los RFC de las
// empresas separados por "|-|"; envia los XML seleccionados como JSON a
// window.external.ValidateAndDownloadRecordsSAT. Lo ejecuta Internet Explorer: solo ES5.

// Encabezado de la tabla de resultados del portal y propiedad de SatXml que le corresponde
var columnasSatXml = {
    'Folio Fiscal': 'FolioFiscal',
    'RFC Emisor': 'RFCEmisor',
    'Nombre o Razón Social del Emisor': 'NombreoRazonSocialdelEmisor',
    'RFC Receptor': 'RFCReceptor',
    'Nombre o Razón Social del Receptor': 'NombreoRazonSocialdelReceptor',
    'Fecha de Emisión': 'FechadeEmision',
    'Fecha de Certificación': 'FechadeCertificacion',
    'PAC que Certificó': 'PACqueCertifico',
    'Total': 'Total',
    'Efecto del Comprobante': 'EfectodelComprobante',
    'Estado del Comprobante': 'EstadodelComprobante',
    'Fecha de Cancelación': 'FechadeCancelacion'
};

function textoCelda(celda) {
    var texto = celda.innerText !== undefined ? celda.innerText : celda.textContent;
    return (texto || '').replace(/\s+/g, ' ').replace(/^\s+|\s+$/g, '');
}

// RFC con el que se inicio sesion en el portal
function rfcAutenticadoSat() {
    var texto = textoCelda(document.body);
    var encontrado = /RFC[^:]{0,20}:\s*([A-Z&Ñ]{3,4}\d{6}[A-Z0-9]{3})/i.exec(texto);
    return encontrado ? encontrado[1].toUpperCase() : '';
}

// Tabla de resultados: la que tiene el encabezado "Folio Fiscal"
function tablaResultadosSat() {
    var tablas = document.getElementsByTagName('table');
    for (var i = tablas.length - 1; i >= 0; i--) {
        var filas = tablas[i].rows;
        for (var j = 0; j < filas.length; j++) {
            for (var k = 0; k < filas[j].cells.length; k++) {
                if (textoCelda(filas[j].cells[k]) === 'Folio Fiscal') {
                    return { tabla: tablas[i], encabezado: j };
                }
            }
        }
    }
    return null;
}

function clickLoad500XmlSat(rfcs) {
    var rfcAutenticado = rfcAutenticadoSat();
    var rfcsEmpresas = (rfcs || '').split('|-|');
    var rfcValido = false;
    for (var r = 0; r < rfcsEmpresas.length; r++) {
        if (rfcsEmpresas[r] !== '' && rfcsEmpresas[r].toUpperCase() === rfcAutenticado) {
            rfcValido = true;
        }
    }
    if (!rfcValido) {
        window.external.ValidateAndDownloadRecordsSAT('Error:RFC');
        return;
    }

    var emitidasRecibidas = /ConsultaEmisor\.aspx/i.test(window.location.href) ? 'Emitidas' : 'Recibidas';
    var registros = [];
    var resultados = tablaResultadosSat();
    if (resultados) {
        var filas = resultados.tabla.rows;
        var encabezados = filas[resultados.encabezado].cells;
        for (var i = resultados.encabezado + 1; i < filas.length; i++) {
            var seleccion = filas[i].getElementsByTagName('input');
            var seleccionado = false;
            for (var s = 0; s < seleccion.length; s++) {
                if (seleccion[s].type === 'checkbox' && seleccion[s].checked) {
                    seleccionado = true;
                }
            }
            if (!seleccionado) {
                continue;
            }
            var registro = { EmitidasRecibidas: emitidasRecibidas, RfcAutenticado: rfcAutenticado };
            for (var c = 0; c < encabezados.length && c < filas[i].cells.length; c++) {
                var propiedad = columnasSatXml[textoCelda(encabezados[c])];
                if (propiedad) {
                    registro[propiedad] = textoCelda(filas[i].cells[c]);
                }
            }
            // Valor Datos del enlace de descarga RecuperaCfdi.aspx?Datos=...
            var datos = /RecuperaCfdi\.aspx\?Datos=([^'"&\s]+)/i.exec(filas[i].innerHTML);
            registro.UrlXml = datos ? datos[1] : '';
            registros.push(registro);
        }
    }
    window.external.ValidateAndDownloadRecordsSAT(registros.length === 0 ? '[]' : JSON.stringify(registros));
}
