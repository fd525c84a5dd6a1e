[
  { "tag": "NOTICIA", "title": "Servidor de prueba", "date": "13/12/2026", "body": "Estas noticias las sirve el backend de prueba." },
  { "tag": "PARCHE", "title": "Cliente de prueba", "date": "12/12/2026", "body": "El cliente de prueba tiene dos archivos." }
]
