#!/usr/bin/env bash
# Builds the OCR stand-ins into src/ocr/ with mingw-w64 (Debian: gcc-mingw-w64-x86-64-win32).
set -euo pipefail
cd "$(dirname "$0")"
x86_64-w64-mingw32-gcc -shared -O2 -s -Wall -o ../../src/ocr/tesseract55.dll tesseract55.c
x86_64-w64-mingw32-gcc -shared -O2 -s -Wall -o ../../src/ocr/leptonica-1.85.0.dll leptonica.c
