{
  "titulo_noticias": "NOTICIAS DEL SERVIDOR DE PRUEBA",
  "texto_version": "Version 8.6 (backend de prueba)",
  "link_web": "http://localhost:8080/",
  "link_registro": "http://localhost:8080/?subtopic=createaccount",
  "link_discord": "http://localhost:8080/discord",
  "logo": "launcher/logo.png"
}
