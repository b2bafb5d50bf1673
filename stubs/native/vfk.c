/* Stand-in for the native CadastreTools_ParseVfk of BIMTech_Common.dll (the maker's library, not to be had),
 * built by stubs.csproj with gcc as libBIMTech_Common.so, which Mono finds beside the add-in's DLL.
 * It reads a VFK file (the Czech cadastral exchange format: &H header, &B block definitions, &D data rows,
 * ';'-separated, quoted strings): the points (SOBR), the boundary lines (HP) with their points (SBP) and the
 * parcels (PAR). Each parcel's boundary lines are joined into rings and written, with the parcel number at
 * the middle of its ring, as the SVG that Cadastre.MapGenerator draws, beside the VFK file (name.vfk ->
 * name.svg). S-JTSK coordinates (Y, X) are written as x = -Y, y = -X. Returns 0 when nothing was written. */
#define _GNU_SOURCE
#include <locale.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

typedef struct { long long id; double x, y; } Pt;
typedef struct { long long hp, bp, ord; } Sbp;
typedef struct { long long id, par1, par2; int n; long long *pts; } Hp;
typedef struct { long long id; char num[32]; } Par;
typedef struct { const char *name; char cols[64][40]; int n; } Block;

static Block blocks[] = { { "SOBR" }, { "SBP" }, { "HP" }, { "PAR" } };

#define PUSH(arr, n, cap, v) do { if (n == cap) arr = realloc(arr, (cap = cap ? cap * 2 : 64) * sizeof *arr); arr[n++] = v; } while (0)

/* Splits a line at ';' outside quotes; quotes are removed. */
static int split(char *s, char **f, int max)
{
    int n = 0, q = 0;
    char *w = s;
    f[n++] = w;
    for (; *s && *s != '\r' && *s != '\n'; s++) {
        if (*s == '"') q = !q;
        else if (*s == ';' && !q) { *w++ = 0; if (n < max) f[n++] = w; }
        else *w++ = *s;
    }
    *w = 0;
    return n;
}

static Block *block(const char *name)
{
    for (size_t i = 0; i < sizeof blocks / sizeof *blocks; i++)
        if (!strcmp(blocks[i].name, name)) return &blocks[i];
    return NULL;
}

static const char *col(Block *b, char **f, int n, const char *name)
{
    for (int i = 0; i < b->n && i + 1 < n; i++)
        if (!strcmp(b->cols[i], name)) return f[i + 1];
    return "";
}

static int by_id(const void *a, const void *b) { long long d = ((Pt *)a)->id - ((Pt *)b)->id; return (d > 0) - (d < 0); }
static int by_line(const void *a, const void *b)
{
    const Sbp *p = a, *q = b;
    long long d = p->hp != q->hp ? p->hp - q->hp : p->ord - q->ord;
    return (d > 0) - (d < 0);
}

/* The path as UTF-8 (the caller passes UTF-16). */
static void utf8(const uint16_t *w, char *out, size_t size)
{
    size_t o = 0;
    for (; *w && o + 4 < size; w++) {
        uint32_t c = *w;
        if (c >= 0xD800 && c < 0xDC00 && w[1] >= 0xDC00 && w[1] < 0xE000) c = 0x10000 + ((c - 0xD800) << 10) + (*++w - 0xDC00);
        if (c < 0x80) out[o++] = c;
        else if (c < 0x800) { out[o++] = 0xC0 | c >> 6; out[o++] = 0x80 | (c & 63); }
        else if (c < 0x10000) { out[o++] = 0xE0 | c >> 12; out[o++] = 0x80 | (c >> 6 & 63); out[o++] = 0x80 | (c & 63); }
        else { out[o++] = 0xF0 | c >> 18; out[o++] = 0x80 | (c >> 12 & 63); out[o++] = 0x80 | (c >> 6 & 63); out[o++] = 0x80 | (c & 63); }
    }
    out[o] = 0;
}

int CadastreTools_ParseVfk(const uint16_t *aVfkFileFullPath, int aUnits, int aOriginAtCentre)
{
    char path[4096], line[65536], *f[64];
    Pt *pts = NULL; Sbp *sbp = NULL; Hp *hps = NULL; Par *pars = NULL;
    int np = 0, cp = 0, ns = 0, cs = 0, nh = 0, ch = 0, nr = 0, cr = 0, written = 0;
    utf8(aVfkFileFullPath, path, sizeof path);
    for (size_t i = 0; i < sizeof blocks / sizeof *blocks; i++) blocks[i].n = 0;
    FILE *in = fopen(path, "r");
    if (!in) return 0;
    locale_t c = newlocale(LC_NUMERIC_MASK, "C", (locale_t)0), old = uselocale(c);
    while (fgets(line, sizeof line, in)) {
        if (line[0] != '&' || (line[1] != 'B' && line[1] != 'D')) continue;
        int n = split(line, f, 64);
        Block *b = block(f[0] + 2);
        if (!b) continue;
        if (line[1] == 'B') {
            b->n = 0;
            for (int i = 1; i < n && b->n < 64; i++) sscanf(f[i], "%39s", b->cols[b->n++]);
        } else if (b == &blocks[0]) {
            Pt p = { atoll(col(b, f, n, "ID")), -atof(col(b, f, n, "SOURADNICE_Y")), -atof(col(b, f, n, "SOURADNICE_X")) };
            PUSH(pts, np, cp, p);
        } else if (b == &blocks[1]) {
            Sbp s = { atoll(col(b, f, n, "HP_ID")), atoll(col(b, f, n, "BP_ID")), atoll(col(b, f, n, "PORADOVE_CISLO_BODU")) };
            if (s.hp) PUSH(sbp, ns, cs, s);
        } else if (b == &blocks[2]) {
            Hp h = { atoll(col(b, f, n, "ID")), atoll(col(b, f, n, "PAR_ID_1")), atoll(col(b, f, n, "PAR_ID_2")), 0, NULL };
            PUSH(hps, nh, ch, h);
        } else {
            Par p = { atoll(col(b, f, n, "ID")) };
            const char *sub = col(b, f, n, "PODDELENI_CISLA_PAR");
            snprintf(p.num, sizeof p.num, *sub ? "%s/%s" : "%s", col(b, f, n, "KMENOVE_CISLO_PAR"), sub);
            PUSH(pars, nr, cr, p);
        }
    }
    fclose(in);

    /* The points of each boundary line, in their order. */
    qsort(pts, np, sizeof *pts, by_id);
    qsort(sbp, ns, sizeof *sbp, by_line);
    for (int i = 0; i < nh; i++)
        for (int k = 0; k < ns; k++)
            if (sbp[k].hp == hps[i].id) {
                hps[i].pts = realloc(hps[i].pts, (hps[i].n + 1) * sizeof(long long));
                hps[i].pts[hps[i].n++] = sbp[k].bp;
            }

    double cx = 0, cy = 0;
    if (aOriginAtCentre && np) {
        double x0 = pts[0].x, x1 = x0, y0 = pts[0].y, y1 = y0;
        for (int i = 1; i < np; i++) {
            x0 = pts[i].x < x0 ? pts[i].x : x0; x1 = pts[i].x > x1 ? pts[i].x : x1;
            y0 = pts[i].y < y0 ? pts[i].y : y0; y1 = pts[i].y > y1 ? pts[i].y : y1;
        }
        cx = (x0 + x1) / 2; cy = (y0 + y1) / 2;
    }

    size_t len = strlen(path);
    if (len > 4 && !strcmp(path + len - 4, ".vfk")) strcpy(path + len - 4, ".svg"); else strcat(path, ".svg");
    FILE *out = fopen(path, "w");
    if (out) {
        char *used = calloc(nh + 1, 1), *texts = NULL;
        size_t tsize = 0;
        FILE *t = open_memstream(&texts, &tsize);
        fprintf(out, "<?xml version=\"1.0\" encoding=\"UTF-8\"?>\n<svg xmlns=\"http://www.w3.org/2000/svg\" units=\"%d\">\n"
            "  <g layer=\"BT_hranice_parcel\" color=\"255,0,0\" lineweight=\"25\">\n", aUnits);
        for (int r = 0; r < nr; r++) {
            int sum = 0; double sx = 0, sy = 0;
            for (int i = 0; i < nh; i++) used[i] = !(hps[i].n > 1 && (hps[i].par1 == pars[r].id || hps[i].par2 == pars[r].id));
            for (int first = 0; first < nh; first++) {
                if (used[first]) continue;
                /* One ring: lines joined end to start (or end to end, reversed) until it closes or nothing fits. */
                long long ring[4096]; int m = 0;
                used[first] = 1;
                for (int k = 0; k < hps[first].n && m < 4096; k++) ring[m++] = hps[first].pts[k];
                for (int found = 1; found && ring[m - 1] != ring[0];) {
                    found = 0;
                    for (int i = 0; i < nh && !found; i++) {
                        if (used[i]) continue;
                        Hp *h = &hps[i];
                        int fwd = h->pts[0] == ring[m - 1], back = h->pts[h->n - 1] == ring[m - 1];
                        if (!fwd && !back) continue;
                        for (int k = 1; k < h->n && m < 4096; k++) ring[m++] = h->pts[fwd ? k : h->n - 1 - k];
                        used[i] = found = 1;
                    }
                }
                int closed = m > 2 && ring[m - 1] == ring[0];
                if (closed) m--;
                fprintf(out, sum ? " M" : "    <path id=\"%lld\" style=\"stroke:#ff0000\" d=\"M", pars[r].id);
                for (int k = 0; k < m; k++) {
                    Pt key = { ring[k] }, *p = bsearch(&key, pts, np, sizeof *pts, by_id);
                    if (!p) continue;
                    fprintf(out, "%s%.2f,%.2f", k ? " L" : "", p->x - cx, p->y - cy);
                    if (!sum) { sx += p->x - cx; sy += p->y - cy; }
                }
                if (closed) fprintf(out, " Z");
                if (!sum) sum = m;
            }
            if (!sum) continue;
            fprintf(out, "\"/>\n");
            fprintf(t, "    <text id=\"%lld\" x=\"%.2f\" y=\"%.2f\" font-size=\"2\" text-anchor=\"middle\" dominant-baseline=\"middle\">%s</text>\n",
                pars[r].id, sx / sum, sy / sum, pars[r].num);
            written++;
        }
        fclose(t);
        fprintf(out, "  </g>\n  <g layer=\"BT_text_parcel\" color=\"0,0,255\" textstyle=\"BT_parcel\" font-size=\"2\">\n%s  </g>\n</svg>\n", texts);
        fclose(out);
        free(texts); free(used);
    }
    uselocale(old); freelocale(c);
    for (int i = 0; i < nh; i++) free(hps[i].pts);
    free(pts); free(sbp); free(hps); free(pars);
    return written > 0;
}
