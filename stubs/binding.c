/*
 * Stand-in for the native server binding library and the server proxy behind it, which can't be
 * had on these machines. It exports the eight functions that TcServerRequest imports and plays the
 * proxy and a plain server in process, one exchange at a time: it asks a request with no session
 * to log in, keeps session ids, ends a session on shutdown, and echoes the request body back as
 * the reply (gzip-compressed when over 1,024 bytes). It does no other server work.
 */
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <zlib.h>

enum { IDLE, HEADER, INSTRUCTION, CHALLENGE, CREDENTIAL, ANSWERED, BODY, BODY_DONE, REPLY };

#define SEND_BODY 16
#define SEND_CREDENTIAL 17
#define PROCESS_RESPONSE 18
#define CHUNK 16384
#define NO_TSP -5005
#define CONNECTION_ERROR -1001
#define PROTOCOL_ERROR -1002
#define RUNTIME_ERROR -1003

static int ready, state, lastCode, sessionCount;
static char lastMessage[512], session[128], user[128], url[256], env[128], ended[8192] = "\n";
static char *body, *reply;
static size_t bodyLen, replyLen, replyPos;

static int Fail(int code, const char *format, const char *value)
{
	lastCode = code;
	snprintf(lastMessage, sizeof lastMessage, format, value);
	return code;
}

/* Copies the value of the line "NAME<sep>VALUE" in text to out, or an empty string. */
static void Value(const char *text, const char *name, char sep, char *out, size_t size)
{
	size_t len = strlen(name);
	const char *line;

	for (line = text; *line; line += strcspn(line, "\n"), line += *line == '\n')
	{
		if (strncmp(line, name, len) == 0 && line[len] == sep)
		{
			line += len + 1;
			snprintf(out, size, "%.*s", (int)strcspn(line, "\r\n"), line);
			return;
		}
	}
	out[0] = '\0';
}

static void Reset(void)
{
	free(body);
	free(reply);
	body = reply = NULL;
	bodyLen = replyLen = replyPos = 0;
	state = IDLE;
	lastCode = 0;
}

/* Takes a request's header block, or a shutdown piece, and checks its session and server URL. */
static int TakeHeader(const char *block)
{
	char key[132];

	Value(block, "session_id", '=', session, sizeof session);
	Value(block, "env_name", '=', env, sizeof env);
	Value(block, "server_url", '=', url, sizeof url);
	if (url[0] == '\0')
	{
		Value(block, "base_server_url", '=', url, sizeof url);
	}
	if (url[0] == '\0')
	{
		Value(block, "full_server_url", '=', url, sizeof url);
	}
	snprintf(key, sizeof key, "\n%s\n", session);
	if (session[0] && strstr(ended, key))
	{
		return Fail(CONNECTION_ERROR, "The session %s has ended.", session);
	}
	if (url[0] && strncmp(url, "http://", 7) && strncmp(url, "https://", 8))
	{
		return Fail(CONNECTION_ERROR, "The server URL %s is not an http:// or https:// URL.", url);
	}
	if (strncmp(block, "shutdown_server", 15) == 0 && session[0] && strlen(ended) + strlen(key) < sizeof ended)
	{
		strcat(ended, key + 1);
	}
	state = HEADER;
	return (int)strlen(block);
}

static void Append(char **buf, size_t *len, const void *data, size_t n)
{
	*buf = realloc(*buf, *len + n + 1);
	memcpy(*buf + *len, data, n);
	*len += n;
}

/* Builds the reply: the header lines, an empty line and the echoed body, gzipped when large. */
static void BuildReply(void)
{
	char headers[512], *data = body ? body : "";
	int compress = bodyLen > 1024;
	z_stream z;

	if (session[0] == '\0')
	{
		snprintf(session, sizeof session, "session%d", ++sessionCount);
	}
	snprintf(headers, sizeof headers, "session_id=%s\nresponse_code=200\nresponse_text=OK\ncontent_type=%s\n%s\n",
		session, data[0] == '<' ? "text/xml" : "text/plain", compress ? "compression=true\n" : "");
	Append(&reply, &replyLen, headers, strlen(headers));
	if (!compress)
	{
		Append(&reply, &replyLen, data, bodyLen);
		return;
	}
	memset(&z, 0, sizeof z);
	deflateInit2(&z, Z_DEFAULT_COMPRESSION, Z_DEFLATED, 15 + 16, 8, Z_DEFAULT_STRATEGY);
	z.avail_out = (uInt)deflateBound(&z, bodyLen);
	reply = realloc(reply, replyLen + z.avail_out);
	z.next_out = (Bytef *)reply + replyLen;
	z.next_in = (Bytef *)data;
	z.avail_in = (uInt)bodyLen;
	deflate(&z, Z_FINISH);
	replyLen += z.total_out;
	deflateEnd(&z);
}

/* Writes the log-in challenge: host and port from the server URL, or the env name as host. */
static int Challenge(char *buf)
{
	const char *host = strstr(url, "://"), *port = "";
	int hostLen = (int)strlen(env);

	if (host == NULL)
	{
		host = env;
	}
	else
	{
		host += 3;
		hostLen = (int)strcspn(host, ":/");
		port = host[hostLen] == ':' ? host + hostLen + 1 : url[4] == 's' ? "443" : "80";
	}
	return snprintf(buf, CHUNK, "host:%.*s\nport:%.*s\nrealm:stand-in\n", hostLen, host, (int)strcspn(port, "/"), port);
}

int TcServerProxy_Init(void *memoryAllocator, void *memoryDeallocator)
{
	Reset();
	ready = 1;
	return 0;
}

int TcServerProxy_Term(void)
{
	Reset();
	ready = 0;
	return 0;
}

/* A whole request: the header block, its NUL, then the body up to the next NUL. */
int TcServerProxy_Send(const char *data)
{
	int code = ready ? TakeHeader(data) : Fail(NO_TSP, "%s", "The server binding is not initialised.");

	if (code < 0)
	{
		return code;
	}
	data += strlen(data) + 1;
	Append(&body, &bodyLen, data, strlen(data));
	BuildReply();
	state = REPLY;
	return 0;
}

/* One piece of a streamed request: its header block, the credential answer or a body chunk. */
int TcServerProxy_SendNoAck(const char *data)
{
	if (!ready)
	{
		return Fail(NO_TSP, "%s", "The server binding is not initialised.");
	}
	if (state == IDLE)
	{
		return TakeHeader(data);
	}
	if (state == CREDENTIAL)
	{
		Value(data, "user", ':', user, sizeof user);
		state = ANSWERED;
	}
	else if (state == BODY)
	{
		Append(&body, &bodyLen, data, strlen(data));
	}
	else
	{
		return Fail(PROTOCOL_ERROR, "%s", "The server proxy expected no data now.");
	}
	return (int)strlen(data);
}

int TcServerProxy_SendEOF(void)
{
	if (state == HEADER || state == BODY)
	{
		state++;
	}
	return 0;
}

int TcServerProxy_Receive(char *buf)
{
	size_t n;

	switch (state)
	{
	case INSTRUCTION:
		state = session[0] ? BODY : CHALLENGE;
		return session[0] ? SEND_BODY : SEND_CREDENTIAL;
	case CHALLENGE:
		state = CREDENTIAL;
		return Challenge(buf);
	case ANSWERED:
		if (user[0] == '\0')
		{
			return Fail(RUNTIME_ERROR, "%s", "The log-in was refused: the user name is empty.");
		}
		state = BODY;
		return SEND_BODY;
	case BODY_DONE:
		BuildReply();
		state = REPLY;
		return PROCESS_RESPONSE;
	case REPLY:
		n = replyLen - replyPos < CHUNK ? replyLen - replyPos : CHUNK;
		memcpy(buf, reply + replyPos, n);
		replyPos += n;
		return n ? (int)n : -1;
	}
	return Fail(PROTOCOL_ERROR, "%s", "The server proxy has nothing to send now.");
}

int TcServerProxy_GetLastError(const char **localizedMessage)
{
	*localizedMessage = lastCode ? lastMessage : NULL;
	return lastCode;
}

int TcServerProxy_Complete(void)
{
	Reset();
	return 0;
}
