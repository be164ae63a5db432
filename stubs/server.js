// Stand-in for the ElleRa local service, which can't run here: it answers /api/health
// and serves the pages under /driver/ from the files in ELLERA_HOME; anything else is 404.
const http = require('http');
const fs = require('fs');
const path = require('path');

const home = process.env.ELLERA_HOME || __dirname;

http.createServer((request, response) => {
  const { pathname } = new URL(request.url, 'http://localhost');
  if (pathname === '/api/health') {
    response.writeHead(200, { 'Content-Type': 'application/json' });
    return response.end('{"status":"ok"}');
  }
  if (!pathname.startsWith('/driver/')) {
    response.writeHead(404);
    return response.end('Not found');
  }
  fs.readFile(path.join(home, pathname.endsWith('/') ? pathname + 'index.html' : pathname), (error, page) => {
    if (error) {
      response.writeHead(404);
      return response.end('Not found');
    }
    response.writeHead(200, { 'Content-Type': 'text/html; charset=utf-8' });
    response.end(page);
  });
}).listen(Number(process.env.PORT), process.env.HOST);
