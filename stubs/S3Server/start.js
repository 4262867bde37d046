// Stands in for Amazon S3's servers: npm's s3rver on 127.0.0.1, knowing the one key pair given
// here (s3rver's own S3RVER/S3RVER pair is revoked). s3rver 3 checks V2 signatures only and lets
// any V4 one pass, so V4 signatures (what the AWS SDK sends) are checked here before it.
// Usage: node start.js PORT DATADIR ACCESSKEY SECRET [SEEDDIR]
// SEEDDIR's folders become buckets and the files under them objects (keys "a/b.txt").
'use strict';
const crypto = require('crypto');
const fs = require('fs');
const path = require('path');
const S3rver = require('s3rver');
const S3Object = require('s3rver/lib/models/object');
const AWSAccount = require('s3rver/lib/models/account');
const S3Error = require('s3rver/lib/models/error');

const [port, directory, accessKey, secret, seed] = process.argv.slice(2);
AWSAccount.DUMMY_ACCOUNT.revokeAccessKey('S3RVER');
AWSAccount.DUMMY_ACCOUNT.createKeyPair(accessKey, secret);
fs.mkdirSync(directory, { recursive: true });

const server = new S3rver({ address: '127.0.0.1', port: +port, directory, silent: true });

const hmac = (key, text) => crypto.createHmac('sha256', key).update(text, 'utf8').digest();
const sha256 = text => crypto.createHash('sha256').update(text, 'utf8').digest('hex');
const encode = text => encodeURIComponent(text).replace(/[!'()*]/g, c => '%' + c.charCodeAt(0).toString(16).toUpperCase());

// The header form of AWS Signature Version 4: the canonical request rebuilt from what arrived.
server.middleware.unshift(async (ctx, next) => {
  const auth = /^AWS4-HMAC-SHA256 Credential=([^/]+)\/([^,]+), ?SignedHeaders=([^,]+), ?Signature=(\w+)$/.exec(ctx.get('authorization'));
  if (auth && auth[1] === accessKey) {
    const [path, query = ''] = ctx.req.url.split('?');
    const canonicalQuery = query.split('&').filter(Boolean)
      .map(pair => /^([^=]*)=?(.*)$/.exec(pair).slice(1).map(part => encode(decodeURIComponent(part))))
      .sort((a, b) => a[0] < b[0] ? -1 : a[0] > b[0] ? 1 : a[1] < b[1] ? -1 : 1).map(pair => pair.join('=')).join('&');
    const headers = auth[3].split(';').map(name => name + ':' + ctx.get(name).trim().replace(/\s+/g, ' ') + '\n').join('');
    const request = [ctx.method, path, canonicalQuery, headers, auth[3], ctx.get('x-amz-content-sha256')].join('\n');
    const key = auth[2].split('/').reduce(hmac, 'AWS4' + secret);
    const expected = hmac(key, ['AWS4-HMAC-SHA256', ctx.get('x-amz-date'), auth[2], sha256(request)].join('\n')).toString('hex');
    if (expected !== auth[4])
      throw new S3Error('SignatureDoesNotMatch', 'The request signature we calculated does not match the signature you provided.');
  }
  await next();
});

async function put(bucket, dir, prefix) {
  for (const entry of fs.readdirSync(dir, { withFileTypes: true })) {
    const file = path.join(dir, entry.name);
    if (entry.isDirectory()) await put(bucket, file, prefix + entry.name + '/');
    else await server.store.putObject(new S3Object(bucket, prefix + entry.name, fs.readFileSync(file), {}));
  }
}

(async () => {
  if (seed) {
    for (const bucket of fs.readdirSync(seed)) {
      await server.store.putBucket(bucket);
      await put(bucket, path.join(seed, bucket), '');
    }
  }
  await server.run();
  console.log('listening on ' + port);
})().catch(e => { console.error(e); process.exit(1); });
