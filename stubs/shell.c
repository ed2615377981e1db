/* Stand-in for the Windows shell (user32, shell32, ole32 and the shell's folder and context menu
   objects) on machines without Windows: only what src/ShellMenu.cs calls. A pidl is "dir\0name\0",
   its child part the name; a menu is a list of verbs, and TrackPopupMenuEx picks the one that
   STUB_CLICK names, as the user would. Strings from the program are UTF-16. */
#include <iconv.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

typedef uint16_t u16;
typedef struct { uint32_t a; u16 b, c; unsigned char d[8]; } GUID;
/* Field for field as the C# struct. */
typedef struct { int cbSize, fMask; void *hwnd; const char *lpVerb, *lpParameters, *lpDirectory; int nShow, dwHotKey;
  void *hIcon; const char *lpTitle; const u16 *lpVerbW, *lpParametersW, *lpDirectoryW, *lpTitleW; int ptX, ptY; } CMINVOKE;
/* One shape for both objects: a folder has dir, a context menu has names and its folder. */
typedef struct Obj { void **vt; int refs; char *dir; unsigned n; char **names; struct Obj *folder; } Obj;
typedef struct { unsigned n, id[16]; const char *verb[16]; } Menu;

#define E_NOTIMPL 0x80004001
#define E_NOINTERFACE 0x80004002
#define E_INVALIDARG 0x80070057
static const GUID IID_IUnknown={0,0,0,{0xC0,0,0,0,0,0,0,0x46}}, IID_IShellFolder={0x214E6,0,0,{0xC0,0,0,0,0,0,0,0x46}},
  IID_IContextMenu={0x214E4,0,0,{0xC0,0,0,0,0,0,0,0x46}}, IID_IContextMenu2={0x214F4,0,0,{0xC0,0,0,0,0,0,0,0x46}},
  IID_IContextMenu3={0xBCFCE0A0,0xEC17,0x11D0,{0x8D,0x10,0,0xA0,0xC9,0x0F,0x27,0x19}};
static const char *verbs[]={"open","delete","rename","properties"};
#define NVERBS (sizeof verbs/sizeof *verbs)
static void *folderVt[13], *menuVt[8];

static int is(const GUID *a, const GUID *b){ return !memcmp(a,b,sizeof *a); }
static char *utf8(const u16 *w){
  size_t n=0; while(w && w[n]) n++;
  size_t in=n*2, out=n*3+1; char *s=calloc(out,1), *i=(char*)w, *o=s;
  iconv_t cd=iconv_open("UTF-8","UTF-16LE"); iconv(cd,&i,&in,&o,&out); iconv_close(cd);
  return s;
}

/* Objects not yet freed; those left when the program ends were leaked by it. */
static int live;
static int addref(Obj *o){ return ++o->refs; }
static int release(Obj *o){
  int r=--o->refs; if(r) return r;
  for(unsigned i=0;i<o->n;i++) free(o->names[i]);
  if(o->folder) release(o->folder);
  free(o->names); free(o->dir); free(o); live--; return 0;
}
static int qi(Obj *o, const GUID *riid, void **ppv){
  int ok=is(riid,&IID_IUnknown) || (o->vt==folderVt ? is(riid,&IID_IShellFolder)
    : is(riid,&IID_IContextMenu) || is(riid,&IID_IContextMenu2) || is(riid,&IID_IContextMenu3));
  *ppv=ok ? o : NULL; if(ok) addref(o);
  return ok ? 0 : E_NOINTERFACE;
}
static Obj *create(void **vt){ Obj *o=calloc(1,sizeof *o); o->vt=vt; o->refs=1; live++; return o; }
__attribute__((destructor)) static void leaked(){ if(live) fprintf(stderr,"live\t%d\n",live); }
/* The object is handed on through QueryInterface, so an interface it lacks frees it again. */
static int handOn(Obj *o, const GUID *riid, void **ppv){ int hr=qi(o,riid,ppv); release(o); return hr; }
static int notimpl(){ return E_NOTIMPL; }
static int ok(){ return 0; }

/* IShellFolder */
static int getUIObjectOf(Obj *f, void *hwnd, unsigned c, char **kids, const GUID *riid, void *res, void **ppv){
  Obj *m=create(menuVt); m->n=c; m->names=calloc(c,sizeof *m->names);
  for(unsigned i=0;i<c;i++) m->names[i]=strdup(kids[i]);
  m->folder=f; addref(f);
  return handOn(m,riid,ppv);
}
static void *folderVt[]={qi,addref,release,notimpl,notimpl,notimpl,notimpl,notimpl,notimpl,notimpl,getUIObjectOf,notimpl,notimpl};

/* IContextMenu, IContextMenu2, IContextMenu3 */
static int queryContextMenu(Obj *o, Menu *m, unsigned index, unsigned idFirst, unsigned idLast, unsigned flags){
  for(unsigned i=0;i<NVERBS && m->n<16;i++){ m->id[m->n]=idFirst+i; m->verb[m->n++]=verbs[i]; }
  return NVERBS;
}
static int invokeCommand(Obj *o, CMINVOKE *ci){
  uintptr_t k=(uintptr_t)(ci->fMask & 0x4000 ? (const void*)ci->lpVerbW : ci->lpVerb);
  if(k>=NVERBS) return E_INVALIDARG;
  char *dir=utf8(ci->lpDirectoryW);
  fprintf(stderr,"invoke\t%s\t%s",verbs[k],dir); free(dir);
  for(unsigned i=0;i<o->n;i++) fprintf(stderr,"\t%s/%s",o->folder->dir,o->names[i]);
  fputc('\n',stderr); return 0;
}
static int getCommandString(Obj *o, uintptr_t id, unsigned type, void *res, u16 *name, unsigned cch){
  if(type!=4 || id>=NVERBS) return E_INVALIDARG;
  unsigned i=0; for(;verbs[id][i] && i+1<cch;i++) name[i]=verbs[id][i];
  if(cch) name[i]=0;
  return 0;
}
static void *menuVt[]={qi,addref,release,queryContextMenu,invokeCommand,getCommandString,ok,ok};

/* shell32 and ole32 */
int SHParseDisplayName(const u16 *name, void *bc, char **pidl, unsigned in, unsigned *out){
  char *s=utf8(name), *full=realpath(s,NULL); free(s);
  *pidl=NULL; *out=0;
  if(!full) return 0x80070002;
  char *slash=strrchr(full,'/'); *slash=0;
  size_t a=strlen(full)+1, b=strlen(slash+1)+1;
  *pidl=malloc(a+b); memcpy(*pidl,full,a); memcpy(*pidl+a,slash+1,b);
  free(full); return 0;
}
int SHBindToParent(const char *pidl, const GUID *riid, void **ppv, const char **last){
  Obj *f=create(folderVt); f->dir=strdup(pidl);
  *last=pidl+strlen(pidl)+1;
  return handOn(f,riid,ppv);
}
void CoTaskMemFree(void *p){ free(p); }

/* user32: no windows to bring forward or post to, and no keyboard. */
int SetProcessDPIAware(){ return 1; }
int SetForegroundWindow(void *h){ return 1; }
void keybd_event(unsigned char vk, unsigned char scan, unsigned flags, uintptr_t extra){}
int PostMessage(void *h, unsigned m, void *w, void *l){ return 1; }
Menu *CreatePopupMenu(){ return calloc(1,sizeof(Menu)); }
int DestroyMenu(Menu *m){ free(m); return 1; }
int GetMenuItemCount(Menu *m){ return m->n; }
unsigned TrackPopupMenuEx(Menu *m, unsigned flags, int x, int y, void *hwnd, void *tpm){
  const char *click=getenv("STUB_CLICK");
  for(unsigned i=0;click && i<m->n;i++) if(!strcmp(m->verb[i],click)) return m->id[i];
  return 0;
}
