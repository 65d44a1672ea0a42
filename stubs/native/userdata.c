/*
 * Stand-in for the host's native userdata library (the host is the CAD program that loads the
 * plug-ins). It answers from the host's settings, which the host stand-in keeps in the process
 * environment: ACUD_PRODUCT (the running product's name, e.g. ACAD) and ACUD_SECONDARY_INSTALL
 * ("1" when this is a secondary install). Exported under plain names; AcSeamless.dll.config maps
 * the host's decorated names onto them.
 */
#include <stdbool.h>
#include <stdint.h>
#include <stdlib.h>
#include <string.h>

/* Copies the product name into buf as UTF-16 (ASCII names only), cut to size units with the
   terminator; returns the name's length, 0 when no product is set. */
uint32_t acudGetCurrentProduct(uint16_t *buf, int32_t size)
{
    const char *product = getenv("ACUD_PRODUCT");
    uint32_t length = product ? (uint32_t)strlen(product) : 0;
    int32_t i = 0;
    if (buf == NULL || size <= 0)
        return length;
    for (; i < size - 1 && i < (int32_t)length; i++)
        buf[i] = (uint16_t)(unsigned char)product[i];
    buf[i] = 0;
    return length;
}

bool acudIsSecondaryInstall(void)
{
    const char *secondary = getenv("ACUD_SECONDARY_INSTALL");
    return secondary != NULL && strcmp(secondary, "1") == 0;
}
