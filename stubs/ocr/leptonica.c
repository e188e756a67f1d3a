/*
 * Stand-in for leptonica-1.85.0.dll, the Windows x64 build of Leptonica 1.85 that no registry here
 * serves. TextExtractionService only loads it ahead of tesseract55.dll, and the stand-in
 * tesseract55.dll needs nothing from it, so it holds nothing.
 */
typedef int leptonica_stand_in;
