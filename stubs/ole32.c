/* Stand-in for the part of the Windows Shell that MainForm.CreateLink uses: the ShellLink COM
 * object (CLSID_ShellLink) behind IShellLinkW and IPersistFile, served as "ole32.dll", which Mono
 * loads as libole32.so. Save writes the shortcut as a text file: target, working directory and
 * description, one a line, in UTF-8. Build: gcc -shared -fPIC -o stubs/libole32.so stubs/ole32.c */
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

typedef int HRESULT;
typedef unsigned short WCHAR;
typedef struct { unsigned int a; unsigned short b, c; unsigned char d[8]; } GUID;

#define S_OK 0
#define E_NOTIMPL ((HRESULT)0x80004001)
#define E_NOINTERFACE ((HRESULT)0x80004002)
#define STG_E_CANTSAVE ((HRESULT)0x80030103)
#define REGDB_E_CLASSNOTREG ((HRESULT)0x80040154)

#define COM_GUID(a, b) {a, b, 0, {0xC0, 0, 0, 0, 0, 0, 0, 0x46}}
static const GUID CLSID_ShellLink = COM_GUID(0x00021401, 0);
static const GUID IID_IUnknown = COM_GUID(0, 0);
static const GUID IID_IShellLinkW = COM_GUID(0x000214F9, 0);
static const GUID IID_IPersistFile = COM_GUID(0x0000010b, 0);

typedef struct {
	void **link_vtbl;    /* IUnknown and IShellLinkW */
	void **persist_vtbl; /* IPersistFile */
	int refs;
	char *path, *dir, *description;
} ShellLink;

#define FROM_PERSIST(p) ((ShellLink *)((void ***)(p) - 1))

/* UTF-16 to a new UTF-8 string, backslashes turned into slashes when asked */
static char *utf8(const WCHAR *s, int slashes)
{
	size_t n = 0;
	while (s && s[n])
		n++;
	char *out = malloc(n * 3 + 1), *o = out;
	for (size_t i = 0; i < n; i++) {
		unsigned int c = s[i];
		if (c >= 0xD800 && c < 0xDC00 && i + 1 < n && s[i + 1] >= 0xDC00 && s[i + 1] < 0xE000)
			c = 0x10000 + ((c - 0xD800) << 10) + (s[++i] - 0xDC00);
		if (c == '\\' && slashes)
			c = '/';
		if (c < 0x80)
			*o++ = c;
		else if (c < 0x800)
			*o++ = 0xC0 | c >> 6, *o++ = 0x80 | (c & 0x3F);
		else if (c < 0x10000)
			*o++ = 0xE0 | c >> 12, *o++ = 0x80 | (c >> 6 & 0x3F), *o++ = 0x80 | (c & 0x3F);
		else
			*o++ = 0xF0 | c >> 18, *o++ = 0x80 | (c >> 12 & 0x3F), *o++ = 0x80 | (c >> 6 & 0x3F), *o++ = 0x80 | (c & 0x3F);
	}
	*o = 0;
	return out;
}

static HRESULT set(char **field, const WCHAR *value)
{
	free(*field);
	*field = utf8(value, 0);
	return S_OK;
}

static HRESULT QueryInterface(ShellLink *self, const GUID *iid, void **out)
{
	if (!memcmp(iid, &IID_IUnknown, sizeof(GUID)) || !memcmp(iid, &IID_IShellLinkW, sizeof(GUID)))
		*out = &self->link_vtbl;
	else if (!memcmp(iid, &IID_IPersistFile, sizeof(GUID)))
		*out = &self->persist_vtbl;
	else {
		*out = NULL;
		return E_NOINTERFACE;
	}
	self->refs++;
	return S_OK;
}

static unsigned int AddRef(ShellLink *self) { return ++self->refs; }

static unsigned int Release(ShellLink *self)
{
	if (--self->refs)
		return self->refs;
	free(self->path), free(self->dir), free(self->description), free(self);
	return 0;
}

static HRESULT SetDescription(ShellLink *self, const WCHAR *s) { return set(&self->description, s); }
static HRESULT SetWorkingDirectory(ShellLink *self, const WCHAR *s) { return set(&self->dir, s); }
static HRESULT SetPath(ShellLink *self, const WCHAR *s) { return set(&self->path, s); }

static HRESULT PersistQueryInterface(void *p, const GUID *iid, void **out) { return QueryInterface(FROM_PERSIST(p), iid, out); }
static unsigned int PersistAddRef(void *p) { return AddRef(FROM_PERSIST(p)); }
static unsigned int PersistRelease(void *p) { return Release(FROM_PERSIST(p)); }

static HRESULT Save(void *p, const WCHAR *name, int remember)
{
	ShellLink *self = FROM_PERSIST(p);
	char *file = utf8(name, 1);
	FILE *f = fopen(file, "w");
	free(file);
	if (!f)
		return STG_E_CANTSAVE;
	fprintf(f, "%s\n%s\n%s\n", self->path ? self->path : "", self->dir ? self->dir : "",
		self->description ? self->description : "");
	return fclose(f) ? STG_E_CANTSAVE : S_OK;
}

static HRESULT NotImplemented(void) { return E_NOTIMPL; }

#define N (void *)NotImplemented
static void *link_vtbl[21] = {
	QueryInterface, AddRef, Release, N, N, N, N, SetDescription, N, SetWorkingDirectory,
	N, N, N, N, N, N, N, N, N, N, SetPath
};
static void *persist_vtbl[9] = { PersistQueryInterface, PersistAddRef, PersistRelease, N, N, N, Save, N, N };

HRESULT CoInitialize(void *reserved) { return S_OK; }

HRESULT CoCreateInstance(const GUID *clsid, void *outer, unsigned int context, const GUID *iid, void **out)
{
	*out = NULL;
	if (memcmp(clsid, &CLSID_ShellLink, sizeof(GUID)))
		return REGDB_E_CLASSNOTREG;
	ShellLink *self = calloc(1, sizeof(ShellLink));
	self->link_vtbl = link_vtbl;
	self->persist_vtbl = persist_vtbl;
	HRESULT hr = QueryInterface(self, iid, out);
	if (hr != S_OK)
		free(self);
	return hr;
}
