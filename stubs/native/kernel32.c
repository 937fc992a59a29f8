/* Stand-in for the two Windows INI calls that SixStarResponse's Ini/IniFile.cs imports from kernel32
 * (GetPrivateProfileStringA, WritePrivateProfileStringA), built as libkernel32.so so that Mono finds it
 * for the name "kernel32". Strings arrive as UTF-8 char*, the result buffer is a StringBuilder's char
 * buffer of the given size. It really reads and writes the file, with the Windows semantics:
 * sections and keys matched without regard to case (the first of each wins), blanks around names
 * and values dropped, the default (trailing blanks dropped) copied when the key is missing, the copy
 * cut to the buffer size, the number of characters copied returned; a write replaces the key's
 * line or adds the key, the section or the file as needed; a null value deletes the key, a null key
 * the section. The listing forms of the read (null section or key) are not used by the callers:
 * they copy the default. */
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>

typedef struct { char *data; size_t len; } text;

/* Reads the whole file; a missing or unreadable file reads as empty. Returns 1 if the file was read. */
static int read_text(const char *path, text *t)
{
	t->data = NULL;
	t->len = 0;
	FILE *f = (path && *path) ? fopen(path, "rb") : NULL;
	if (!f) return 0;
	size_t cap = 4096;
	t->data = malloc(cap + 1);
	size_t n;
	while (t->data && (n = fread(t->data + t->len, 1, cap - t->len, f)) > 0) {
		t->len += n;
		if (t->len == cap) {
			cap *= 2;
			char *more = realloc(t->data, cap + 1);
			if (!more) free(t->data);
			t->data = more;
		}
	}
	fclose(f);
	if (!t->data) { t->len = 0; return 0; }
	t->data[t->len] = 0;
	return 1;
}

static int blank(char c) { return c == ' ' || c == '\t' || c == '\r' || c == '\n'; }

static void trim(const char **b, const char **e)
{
	while (*b < *e && blank(**b)) (*b)++;
	while (*e > *b && blank((*e)[-1])) (*e)--;
}

static int same_name(const char *b, const char *e, const char *name)
{
	size_t n = strlen(name);
	return (size_t)(e - b) == n && strncasecmp(b, name, n) == 0;
}

/* Where a section is: its header line starts at head, its lines run from body to end. */
typedef struct { const char *head, *body, *end; } section_at;

/* One line of the file: [b, e) without its line break, next is where the following line starts. */
static const char *line_end(const char *p, const char *end, const char **next)
{
	const char *e = memchr(p, '\n', end - p);
	*next = e ? e + 1 : end;
	return e ? e : end;
}

/* The first line at or after p that is a section header, or end. */
static const char *next_header(const char *p, const char *end, const char **nb, const char **ne)
{
	while (p < end) {
		const char *next, *b = p, *e = line_end(p, end, &next);
		trim(&b, &e);
		if (b < e && *b == '[') {
			const char *close = memchr(b, ']', e - b);
			*nb = b + 1;
			*ne = close ? close : e;
			trim(nb, ne);
			return p;
		}
		p = next;
	}
	return end;
}

static const char *text_start(const text *t)
{
	/* A UTF-8 byte order mark at the start is not part of the first line. */
	if (t->len >= 3 && memcmp(t->data, "\xEF\xBB\xBF", 3) == 0) return t->data + 3;
	return t->data;
}

static int find_section(const text *t, const char *section, section_at *s)
{
	const char *end = t->data + t->len, *p = text_start(t), *nb, *ne;
	while ((p = next_header(p, end, &nb, &ne)) < end) {
		const char *body;
		line_end(p, end, &body);
		if (same_name(nb, ne, section)) {
			s->head = p;
			s->body = body;
			s->end = next_header(body, end, &nb, &ne);
			return 1;
		}
		p = body;
	}
	return 0;
}

/* Finds the key's line in the section: line [*lb, *next), value [*vb, *ve). */
static int find_key(const section_at *s, const char *key, const char **lb, const char **next, const char **vb, const char **ve)
{
	for (const char *p = s->body; p < s->end; p = *next) {
		const char *e = line_end(p, s->end, next), *eq = memchr(p, '=', e - p);
		if (!eq) continue;
		const char *kb = p, *ke = eq;
		trim(&kb, &ke);
		if (same_name(kb, ke, key)) {
			*lb = p;
			*vb = eq + 1;
			*ve = e;
			trim(vb, ve);
			return 1;
		}
	}
	return 0;
}

int GetPrivateProfileString(const char *section, const char *key, const char *def, char *ret, int size, const char *file)
{
	if (!ret || size <= 0) return 0;
	const char *vb = def ? def : "", *ve = vb + strlen(vb);
	while (ve > vb && blank(ve[-1])) ve--;
	text t;
	section_at s;
	const char *lb, *next, *b, *e;
	read_text(file, &t);
	if (t.data && section && key && find_section(&t, section, &s) && find_key(&s, key, &lb, &next, &b, &e)) {
		vb = b;
		ve = e;
	}
	size_t n = (size_t)(ve - vb);
	if (n > (size_t)size - 1) {
		n = (size_t)size - 1;
		/* Cut at a character's start, not inside a UTF-8 sequence. */
		while (n > 0 && ((unsigned char)vb[n] & 0xC0) == 0x80) n--;
	}
	memcpy(ret, vb, n);
	ret[n] = 0;
	free(t.data);
	return (int)n;
}

/* Writes pieces of text after each other to the file; a NULL piece ends the list. */
static int write_pieces(const char *file, const char *const *pieces, const size_t *lens)
{
	FILE *f = fopen(file, "wb");
	if (!f) return 0;
	int ok = 1;
	for (int i = 0; pieces[i]; i++)
		if (lens[i] && fwrite(pieces[i], 1, lens[i], f) != lens[i]) ok = 0;
	return fclose(f) == 0 && ok;
}

int64_t WritePrivateProfileString(const char *section, const char *key, const char *val, const char *file)
{
	if (!section || !file || !*file) return 0;
	text t;
	read_text(file, &t);
	const char *data = t.data ? t.data : "", *end = data + t.len;
	/* New lines end the Windows way, unless the file already ends its lines with a bare \n. */
	const char *nl = (t.len == 0 || strstr(data, "\r\n")) ? "\r\n" : "\n";
	/* The new file is: data before cut, then the inserted text, then data from resume on. */
	const char *cut = end, *resume = end;
	char *insert = NULL;
	size_t ilen = 0;
	section_at s;
	int found = t.data && find_section(&t, section, &s);
	const char *lb, *next, *vb, *ve;
	if (!key) {
		if (found) { cut = s.head; resume = s.end; }
	} else if (!found) {
		if (val) {
			const char *sep = (t.len && end[-1] != '\n') ? nl : "";
			ilen = strlen(sep) + strlen(section) + strlen(key) + strlen(val) + 2 * strlen(nl) + 4;
			insert = malloc(ilen);
			if (insert) ilen = (size_t)sprintf(insert, "%s[%s]%s%s=%s%s", sep, section, nl, key, val, nl);
		}
	} else if (find_key(&s, key, &lb, &next, &vb, &ve)) {
		cut = lb;
		if (!val) resume = next;
		else {
			/* The line keeps its own line break. */
			const char *brk = line_end(lb, s.end, &next);
			if (brk > lb && brk[-1] == '\r') brk--;
			resume = brk;
			ilen = strlen(key) + strlen(val) + 2;
			insert = malloc(ilen);
			if (insert) ilen = (size_t)sprintf(insert, "%s=%s", key, val);
		}
	} else if (val) {
		/* A new key goes after the section's last line that is not blank. */
		const char *after = s.body;
		for (const char *p = s.body; p < s.end; p = next) {
			const char *b = p, *e = line_end(p, s.end, &next);
			trim(&b, &e);
			if (b < e) after = next;
		}
		cut = resume = after;
		const char *sep = (after > data && after[-1] != '\n') ? nl : "";
		ilen = strlen(sep) + strlen(key) + strlen(val) + strlen(nl) + 2;
		insert = malloc(ilen);
		if (insert) ilen = (size_t)sprintf(insert, "%s%s=%s%s", sep, key, val, nl);
	}
	int ok = 1;
	if ((key && val && !insert)) ok = 0;
	else if (insert || cut != resume) {
		const char *pieces[] = { data, insert ? insert : "", resume, NULL };
		size_t lens[] = { (size_t)(cut - data), insert ? ilen : 0, (size_t)(end - resume) };
		ok = write_pieces(file, pieces, lens);
	}
	free(insert);
	free(t.data);
	return ok;
}
