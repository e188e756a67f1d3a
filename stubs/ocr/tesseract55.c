/*
 * Stand-in for tesseract55.dll, the Windows x64 build of Tesseract 5.5 that no registry here
 * serves. It exports the functions that TextExtractionService.Native declares and recognises no
 * words: every page reads as empty text with no result iterator. Put the real DLL and tessdata
 * files into src/ocr/ for real recognition (see README.md).
 */
#include <stdlib.h>

#define EXPORT __declspec(dllexport)

typedef struct {
    int page_seg_mode;
    int resolution;
} Engine;

EXPORT void *TessBaseAPICreate(void) { return calloc(1, sizeof(Engine)); }

EXPORT int TessBaseAPIInit3(void *engine, const char *data_path, const char *language)
{
    (void)data_path;
    (void)language;
    return engine ? 0 : -1;
}

EXPORT void TessBaseAPISetPageSegMode(void *engine, int mode) { ((Engine *)engine)->page_seg_mode = mode; }

EXPORT void TessBaseAPISetImage(void *engine, const unsigned char *pixels, int width, int height, int bytes_per_pixel, int bytes_per_line)
{
    (void)engine;
    (void)pixels;
    (void)width;
    (void)height;
    (void)bytes_per_pixel;
    (void)bytes_per_line;
}

EXPORT void TessBaseAPISetSourceResolution(void *engine, int resolution) { ((Engine *)engine)->resolution = resolution; }

/* The caller frees the text with TessDeleteText, so it is allocated even when empty. */
EXPORT char *TessBaseAPIGetUTF8Text(void *engine)
{
    (void)engine;
    return calloc(1, 1);
}

EXPORT int TessBaseAPIMeanTextConf(void *engine)
{
    (void)engine;
    return 0;
}

/* No words were recognised, so there is nothing to iterate. */
EXPORT void *TessBaseAPIGetIterator(void *engine)
{
    (void)engine;
    return NULL;
}

EXPORT void *TessResultIteratorGetPageIterator(void *iterator) { return iterator; }

EXPORT char *TessResultIteratorGetUTF8Text(void *iterator, int level)
{
    (void)iterator;
    (void)level;
    return NULL;
}

EXPORT float TessResultIteratorConfidence(void *iterator, int level)
{
    (void)iterator;
    (void)level;
    return 0.0f;
}

EXPORT int TessResultIteratorWordIsFromDictionary(void *iterator)
{
    (void)iterator;
    return 0;
}

EXPORT int TessResultIteratorNext(void *iterator, int level)
{
    (void)iterator;
    (void)level;
    return 0;
}

EXPORT int TessPageIteratorBoundingBox(void *iterator, int level, int *left, int *top, int *right, int *bottom)
{
    (void)iterator;
    (void)level;
    *left = *top = *right = *bottom = 0;
    return 0;
}

EXPORT void TessResultIteratorDelete(void *iterator) { (void)iterator; }

EXPORT void TessDeleteText(char *text) { free(text); }

EXPORT void TessBaseAPIDelete(void *engine) { free(engine); }
