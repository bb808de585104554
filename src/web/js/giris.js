// Giriş sayfası: oturum durumunu okur, kayıtlı seçimleri doldurur ve girişi gönderir.
const $ = id => document.getElementById(id);

async function gonder(yol, govde) {
  const y = await fetch(yol, { method: "POST", headers: { "Content-Type": "application/json" }, body: JSON.stringify(govde || {}) });
  return y.json();
}

function sonuc(j) {
  if (j.tamam) location.href = "/";
  else $("mesaj").textContent = j.mesaj || "Giriş yapılamadı.";
}

$("form").addEventListener("submit", async e => {
  e.preventDefault();
  $("mesaj").textContent = "";
  sonuc(await gonder("/api/oturum/giris", {
    kullanici: $("kullanici").value, sifre: $("sifre").value,
    hatirla: $("hatirla").checked, otomatik: $("otomatik").checked
  }));
});

$("unut").addEventListener("click", async () => {
  await gonder("/api/oturum/unut");
  $("sifreKayitli").hidden = true;
  $("mesaj").textContent = "Kayıtlı giriş silindi.";
});

(async () => {
  const d = await (await fetch("/api/oturum/durum")).json();
  if (d.girisli) { location.href = "/"; return; }
  $("satinAl").href = d.satinAlmaAdresi;
  $("surum").textContent = `Sürüm ${d.surum} · ${d.sunucu} · ${d.bilgisayar}`;
  const k = d.kayitli;
  if (!k) return;
  $("kullanici").value = k.kullanici;
  $("hatirla").checked = k.hatirla;
  $("otomatik").checked = k.otomatik;
  $("sifreKayitli").hidden = !k.sifreVar;
  if (k.otomatik && k.sifreVar) sonuc(await gonder("/api/oturum/otomatik"));
})();
