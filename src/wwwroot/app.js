const $ = id => document.getElementById(id);
const esc = t => String(t ?? '').replace(/[&<>"']/g, c => '&#' + c.charCodeAt(0) + ';');
const num = (v, d = 0) => v == null ? '—' : Number(v).toFixed(d);

async function api(ruta, post) {
  const r = await fetch('api/' + ruta, post ? { method: 'POST' } : {});
  if (!r.ok) throw new Error(await r.text());
  return r.json();
}

// Un botón con data-post hace esa petición y muestra lo que responde.
function boton(texto, ruta, pregunta) {
  return `<button data-post="${esc(ruta)}"${pregunta ? ` data-pregunta="${esc(pregunta)}"` : ''}>${texto}</button>`;
}

document.addEventListener('click', async e => {
  const b = e.target.closest('[data-post]');
  if (!b || (b.dataset.pregunta && !confirm(b.dataset.pregunta))) return;
  try { const r = await api(b.dataset.post, true); $('mensaje').textContent = r.Mensaje; }
  catch (err) { $('mensaje').textContent = err.message; }
  muestra(); bloqueados();
});

function aplicarTema(t) { document.documentElement.dataset.tema = t; $('tema').value = t; }
$('tema').onchange = async () => aplicarTema(await api('tema?valor=' + $('tema').value, true));

async function muestra() {
  const s = await api('muestra');
  if (!s) return;
  $('equipo').textContent = `${s.Maquina.Nombre} · encendido ${s.TiempoEncendido}`;
  const disco = s.Discos[0];
  const cifras = [
    ['CPU', num(s.Cpu.Uso) + ' %'],
    ['Memoria', num(s.Memoria.UsoPct) + ' %'],
    ['Disco', disco ? num(disco.UsadoGb / disco.TotalGb * 100) + ' %' : '—'],
    ['Red ↓/↑', num(s.Red.BajadaMbs, 1) + ' / ' + num(s.Red.SubidaMbs, 1) + ' MB/s'],
    ['GPU', s.Gpu.Uso == null ? '—' : num(s.Gpu.Uso) + ' %'],
  ];
  $('cifras').innerHTML = cifras.map(([n, v]) => `<div><b>${esc(v)}</b>${n}</div>`).join('');
  const l = s.Lentitud;
  $('lentitud').innerHTML = l ? `<b>${esc(l.Titulo)}</b> ${esc(l.Detalle)} <span class="nota">${esc(l.Accion)}</span>`
                              : 'Sin veredicto todavía.';
  $('alertas').innerHTML = s.Alertas.map(a => `<li class="${esc(a.Severidad)}"><b>${esc(a.Titulo)}</b> ${esc(a.Detalle)}</li>`).join('');
  $('avisos').innerHTML = s.Avisos.map(a => `<li class="nota">${esc(a.Texto)} ` +
    (a.Accion === 'elevar' ? boton('Ejecutar como administrador', 'elevar') : '') + '</li>').join('');
  const procesos = [...s.Procesos].sort((a, b) => b.CpuPct - a.CpuPct).slice(0, 25);
  $('procesos').innerHTML = '<tr><th>Aplicación</th><th>PID</th><th>CPU %</th><th>Memoria MB</th><th></th></tr>' +
    procesos.map(p => {
      const q = `pid=${p.Pid}&exe=${encodeURIComponent(p.Exe)}`;
      return `<tr><td>${esc(p.App)}</td><td>${p.Pid}</td><td>${num(p.CpuPct, 1)}</td><td>${num(p.MemoriaMb)}</td><td>` +
        boton('Finalizar', 'finalizar?' + q, `¿Finalizar ${p.App}?`) +
        boton('Con sus hijos', 'finalizar?arbol=1&' + q, `¿Finalizar ${p.App} y sus procesos hijos?`) + '</td></tr>';
    }).join('');
  $('puertos').innerHTML = '<tr><th>Puerto</th><th>Protocolo</th><th>Estado</th><th>Aplicación</th><th>Riesgo</th><th></th></tr>' +
    s.Puertos.slice(0, 40).map(p => `<tr><td>${p.Puerto}</td><td>${esc(p.Protocolo)}</td><td>${esc(p.Estado)}</td>` +
      `<td>${esc(p.App)}</td><td>${esc(p.Riesgo)}</td><td>` +
      boton('Bloquear', `bloquear?puerto=${p.Puerto}&protocolo=${encodeURIComponent(p.Protocolo)}`, `¿Bloquear la entrada al puerto ${p.Puerto}?`) +
      '</td></tr>').join('');
}

async function bloqueados() {
  const lista = await api('bloqueados');
  $('bloqueados').innerHTML = lista.map(b => {
    const [puerto, protocolo] = b.split('/');
    return `<li>${esc(b)} ${boton('Desbloquear', `desbloquear?puerto=${puerto}&protocolo=${protocolo}`)}</li>`;
  }).join('') || '<li class="nota">Ninguno.</li>';
}

function auditoria(a) {
  $('seguridad').innerHTML = !a ? '<p class="nota">Sin revisar todavía.</p>' :
    `<p class="nota">${a.Comprobaciones} comprobaciones · ${new Date(a.Marca).toLocaleString()}</p><ul>` +
    a.Hallazgos.map(h => `<li class="${esc(h.GravedadTexto)}"><b>${esc(h.GravedadTexto)} · ${esc(h.Titulo)}</b> ` +
      `${esc(h.Detalle)} <span class="nota">${esc(h.Remedio)}</span></li>`).join('') +
    (a.NoAplicables ?? []).map(n => `<li class="nota">${esc(n)}</li>`).join('') + '</ul>';
}
$('revisar').onclick = async () => {
  $('seguridad').innerHTML = '<p class="nota">Revisando…</p>';
  try { auditoria(await api('seguridad', true)); } catch (e) { $('seguridad').textContent = e.message; }
};

function actualizacion(e) {
  $('actualizacion').hidden = !e;
  if (e) $('version').textContent = `Versión ${e.VersionActual} · ${e.Estado}` +
    (e.VersionDisponible ? ` · disponible ${e.VersionDisponible}` : '') + (e.Detalle ? ` · ${e.Detalle}` : '');
}
$('comprobar').onclick = async () => {
  try { actualizacion(await api('actualizaciones', true)); } catch (e) { $('version').textContent = e.message; }
};

(async () => {
  aplicarTema(await api('tema'));
  api('seguridad').then(auditoria);
  api('actualizaciones').then(actualizacion);
  bloqueados();
  muestra();
  setInterval(() => muestra().catch(() => {}), 2000);
})();
