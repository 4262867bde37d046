// Stands in for CloudMe's WebDAV server: npm's webdav-server on 127.0.0.1, serving ROOTDIR to
// one user through HTTP Basic authentication; anyone else gets 401.
// Usage: node start.js PORT ROOTDIR USER PASSWORD
'use strict';
const webdav = require('webdav-server').v2;

const [port, root, user, password] = process.argv.slice(2);
const users = new webdav.SimpleUserManager();
const privileges = new webdav.SimplePathPrivilegeManager();
privileges.setRights(users.addUser(user, password, false), '/', ['all']);

const server = new webdav.WebDAVServer({
  hostname: '127.0.0.1',
  port: +port,
  httpAuthentication: new webdav.HTTPBasicAuthentication(users, 'CloudMe'),
  privilegeManager: privileges,
  rootFileSystem: new webdav.PhysicalFileSystem(root)
});
server.start(() => console.log('listening on ' + port));
