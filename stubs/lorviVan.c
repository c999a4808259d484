/*
 * Stand-in for lorviVan, the native CLR profiler of the agent. The real profiler is not
 * rebuilt: this library only exports the calls that the managed side (src/lorviVan.cs,
 * class Imports) makes, so that its hooks can run outside the agent.
 *
 * Every call appends one line to lorviVan.log in the current directory: the function's name,
 * then each argument but the output buffers, tab-separated; strings (UTF-16 from the managed
 * side) are written as UTF-8, numbers in decimal. A tab, line break or backslash inside a
 * string is written as \t, \n, \r or \\, so that each call stays on one line.
 *
 * Npr keeps the open transactions, keyed by reqID and nodeOrder: the first call with a key
 * opens it and leaves the buffer empty, the next one closes it and answers "eGTEnd|~|",
 * followed by the content of lorviVan.dc (the agent's data-collection records) when that file
 * exists. FinT answers the content of lorviVan.rum (the agent's real-user-monitoring script)
 * when that file exists, else nothing.
 */
#include <stdarg.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <uchar.h>
#include <pthread.h>

/* The managed side gives a 10 KB builder where it expects an answer; no more is written. */
#define ANSWER_MAX (10 * 1024 - 1)

static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;
static struct { char16_t *reqID, *nodeOrder; } *open_keys;
static size_t open_count;

static void put_utf8(FILE *f, const char16_t *s)
{
	if (s == NULL)
		return;
	for (; *s; s++) {
		uint32_t c = *s;
		if (c >= 0xD800 && c < 0xDC00 && s[1] >= 0xDC00 && s[1] < 0xE000) {
			c = 0x10000 + ((c - 0xD800) << 10) + (s[1] - 0xDC00);
			s++;
		}
		if (c == '\t') fputs("\\t", f);
		else if (c == '\n') fputs("\\n", f);
		else if (c == '\r') fputs("\\r", f);
		else if (c == '\\') fputs("\\\\", f);
		else if (c < 0x80) fputc((int)c, f);
		else if (c < 0x800) {
			fputc(0xC0 | (c >> 6), f);
			fputc(0x80 | (c & 0x3F), f);
		} else if (c < 0x10000) {
			fputc(0xE0 | (c >> 12), f);
			fputc(0x80 | ((c >> 6) & 0x3F), f);
			fputc(0x80 | (c & 0x3F), f);
		} else {
			fputc(0xF0 | (c >> 18), f);
			fputc(0x80 | ((c >> 12) & 0x3F), f);
			fputc(0x80 | ((c >> 6) & 0x3F), f);
			fputc(0x80 | (c & 0x3F), f);
		}
	}
}

/* Writes one line: name, then the arguments as the format says: s a string, u an unsigned
 * number (uintptr_t), i a signed number (intptr_t), d an int. The caller holds the lock. */
static void log_line(const char *name, const char *fmt, ...)
{
	va_list ap;
	FILE *f = fopen("lorviVan.log", "a");
	if (f == NULL)
		return;
	fputs(name, f);
	va_start(ap, fmt);
	for (; *fmt; fmt++) {
		fputc('\t', f);
		switch (*fmt) {
		case 's': put_utf8(f, va_arg(ap, const char16_t *)); break;
		case 'u': fprintf(f, "%ju", (uintmax_t)va_arg(ap, uintptr_t)); break;
		case 'i': fprintf(f, "%jd", (intmax_t)va_arg(ap, intptr_t)); break;
		case 'd': fprintf(f, "%d", va_arg(ap, int)); break;
		}
	}
	va_end(ap);
	fputc('\n', f);
	fclose(f);
}

/* Appends the content of a file to the answer in buf, as far as ANSWER_MAX allows. */
static void append_file(char *buf, const char *path)
{
	size_t used = strlen(buf);
	FILE *f = fopen(path, "rb");
	if (f == NULL)
		return;
	used += fread(buf + used, 1, ANSWER_MAX - used, f);
	buf[used] = '\0';
	fclose(f);
}

static char16_t *u16dup(const char16_t *s)
{
	size_t n = 0;
	char16_t *copy;
	while (s != NULL && s[n])
		n++;
	copy = malloc((n + 1) * sizeof(char16_t));
	if (n) memcpy(copy, s, n * sizeof(char16_t));
	copy[n] = 0;
	return copy;
}

static int u16eq(const char16_t *a, const char16_t *b)
{
	static const char16_t empty[1];
	if (a == NULL) a = empty;
	if (b == NULL) b = empty;
	while (*a && *a == *b)
		a++, b++;
	return *a == *b;
}

/* Opens the transaction of reqID and nodeOrder when it is not open (returns 1), else closes
 * it (returns 0). The caller holds the lock. */
static int toggle_transaction(const char16_t *reqID, const char16_t *nodeOrder)
{
	size_t i;
	for (i = 0; i < open_count; i++) {
		if (u16eq(open_keys[i].reqID, reqID) && u16eq(open_keys[i].nodeOrder, nodeOrder)) {
			free(open_keys[i].reqID);
			free(open_keys[i].nodeOrder);
			open_keys[i] = open_keys[--open_count];
			return 0;
		}
	}
	open_keys = realloc(open_keys, (open_count + 1) * sizeof(*open_keys));
	open_keys[open_count].reqID = u16dup(reqID);
	open_keys[open_count].nodeOrder = u16dup(nodeOrder);
	open_count++;
	return 1;
}

#define LOGGED(name, fmt, ...) do { \
	pthread_mutex_lock(&lock); \
	log_line(name, fmt, ##__VA_ARGS__); \
	pthread_mutex_unlock(&lock); \
} while (0)

void nef(uintptr_t functionID, uintptr_t fType) { LOGGED("nef", "uu", functionID, fType); }

void neef(uintptr_t functionID) { LOGGED("neef", "u", functionID); }

void lac(intptr_t flag, const char16_t *connectStr, const char16_t *commandStr, const char16_t *dbName,
	const char16_t *dbSource, const char16_t *queryType)
{
	LOGGED("lac", "isssss", flag, connectStr, commandStr, dbName, dbSource, queryType);
}

void Npr(char *buffer, const char16_t *pageName, const char16_t *userIP, const char16_t *threadID,
	const char16_t *sessionID, const char16_t *reqID, const char16_t *siteID, const char16_t *siteName,
	const char16_t *nodeOrder, const char16_t *dateTime, const char16_t *utcdateTime, const char16_t *rType,
	const char16_t *rCode, const char16_t *headStr, const char16_t *cookStr, const char16_t *userAgent, int flag)
{
	pthread_mutex_lock(&lock);
	log_line("Npr", "sssssssssssssssd", pageName, userIP, threadID, sessionID, reqID, siteID, siteName,
		nodeOrder, dateTime, utcdateTime, rType, rCode, headStr, cookStr, userAgent, flag);
	buffer[0] = '\0';
	if (!toggle_transaction(reqID, nodeOrder)) {
		strcpy(buffer, "eGTEnd|~|");
		append_file(buffer, "lorviVan.dc");
	}
	pthread_mutex_unlock(&lock);
}

void Mt(void) { LOGGED("Mt", ""); }

void DbNed(const char16_t *errName, const char16_t *errorDesc, const char16_t *stackTrace, const char16_t *rID)
{
	LOGGED("DbNed", "ssss", errName, errorDesc, stackTrace, rID);
}

void Ned(const char16_t *errName, const char16_t *errorDesc, const char16_t *stackTrace, const char16_t *rID,
	const char16_t *islog4net)
{
	LOGGED("Ned", "sssss", errName, errorDesc, stackTrace, rID, islog4net);
}

void Necd(const char16_t *Url, const char16_t *Port, const char16_t *nodeStr, const char16_t *TempWSNode)
{
	LOGGED("Necd", "ssss", Url, Port, nodeStr, TempWSNode);
}

void MapQName(const char16_t *QName, int Qid) { LOGGED("MapQName", "sd", QName, Qid); }

void mLServer(const char16_t *lServer) { LOGGED("mLServer", "s", lServer); }

void TagResHTExit(const char16_t *StatusCode) { LOGGED("TagResHTExit", "s", StatusCode); }

void MDBCall(const char16_t *dbName, const char16_t *host, const char16_t *port, const char16_t *cmd)
{
	LOGGED("MDBCall", "ssss", dbName, host, port, cmd);
}

void FinT(char *retBuffer)
{
	pthread_mutex_lock(&lock);
	log_line("FinT", "");
	retBuffer[0] = '\0';
	append_file(retBuffer, "lorviVan.rum");
	pthread_mutex_unlock(&lock);
}

void DcCalRec(const char16_t *StatusCode, const char16_t *siteN, uintptr_t funcId, int fType)
{
	LOGGED("DcCalRec", "ssud", StatusCode, siteN, funcId, fType);
}

void DCStat(const char16_t *dcValue, int dcType) { LOGGED("DCStat", "sd", dcValue, dcType); }

void StoreTaskGUID(const char16_t *taskID, int taskno) { LOGGED("StoreTaskGUID", "sd", taskID, taskno); }

void ServeTaskGUID(const char16_t *taskID, const char16_t *dateStr, const char16_t *utcdateStr)
{
	LOGGED("ServeTaskGUID", "sss", taskID, dateStr, utcdateStr);
}

void FinTaskExec(void) { LOGGED("FinTaskExec", ""); }
