// Stand-in for the order server (not the real one): a WebSocket server on 127.0.0.1 that prints
// each message it receives on its own line and sends each line of its standard input to the
// connected client (lines typed before it connects wait for it). At the end of its input it
// closes the connection and stops.
// The port is the first argument, else the one in ../src/App.config's http_url.
const fs = require('fs');
const path = require('path');
const readline = require('readline');
const { WebSocketServer } = require('ws');

const config = fs.readFileSync(path.join(__dirname, '..', 'src', 'App.config'), 'utf8');
const port = Number(process.argv[2] || /key="http_url" value="ws:\/\/[^:]+:(\d+)/.exec(config)[1]);
const server = new WebSocketServer({ host: '127.0.0.1', port });
let client = null;
const waiting = [];

server.on('listening', () => console.error(`listening on 127.0.0.1:${port}`));
server.on('connection', (socket) => {
  client = socket;
  console.error('client connected');
  waiting.splice(0).forEach((line) => socket.send(line));
  socket.on('message', (data) => console.log(data.toString()));
  socket.on('close', () => console.error('client disconnected'));
});

readline.createInterface({ input: process.stdin })
  .on('line', (line) => {
    if (client) client.send(line);
    else waiting.push(line);
  })
  .on('close', () => {
    if (client) client.close();
    server.close();
  });
