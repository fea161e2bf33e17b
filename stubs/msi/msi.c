/*
 * Stand-in for Windows' msi.dll, for running IxvaLor under Mono on Linux (not part of Windows).
 * It exports the eight functions that MsiApiHelper.NativeMethods imports and answers them from
 * a plain text store of products, named by the environment variable IXVALOR_MSI_STORE:
 *
 *   [{PRODUCT-CODE}]
 *   State=5                      INSTALLSTATE: 5 installed, 1 advertised
 *   UpgradeCode={UPGRADE-CODE}
 *   Feature=FeatureName          one line per feature
 *   Component={COMPONENT-CODE}   one line per component
 *   LocalPackage=/path/x.msi     any other Name=Value line is a product property
 *
 * Strings cross the boundary as UTF-16; the store is UTF-8. MsiConfigureProduct with the Absent
 * state removes the product from the store; no installation is run.
 */
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>

#define ERROR_SUCCESS 0
#define ERROR_INVALID_PARAMETER 87
#define ERROR_MORE_DATA 234
#define ERROR_NO_MORE_ITEMS 259
#define ERROR_UNKNOWN_PRODUCT 1605
#define ERROR_UNKNOWN_COMPONENT 1607
#define ERROR_UNKNOWN_PROPERTY 1608
#define INSTALLSTATE_UNKNOWN (-1)
#define INSTALLSTATE_ABSENT 2
#define GUID_CHARS 39

#define MAX_PRODUCTS 64
#define MAX_LINES 64
#define LINE_CHARS 1024

typedef struct {
    char code[GUID_CHARS + 1];
    int lineCount;
    char lines[MAX_LINES][LINE_CHARS];
} Product;

static Product products[MAX_PRODUCTS];
static int productCount;
static int uiLevel = 1;

static const char *StorePath(void)
{
    const char *path = getenv("IXVALOR_MSI_STORE");
    return path != NULL ? path : "msi-store.txt";
}

static void Trim(char *text)
{
    size_t length = strlen(text);
    while (length > 0 && (text[length - 1] == '\n' || text[length - 1] == '\r' || text[length - 1] == ' '))
    {
        text[--length] = '\0';
    }
}

static void LoadStore(void)
{
    char line[LINE_CHARS];
    FILE *file = fopen(StorePath(), "r");
    productCount = 0;
    if (file == NULL)
    {
        return;
    }

    while (fgets(line, sizeof line, file) != NULL)
    {
        Trim(line);
        if (line[0] == '[' && productCount < MAX_PRODUCTS)
        {
            Product *product = &products[productCount++];
            memset(product, 0, sizeof *product);
            snprintf(product->code, sizeof product->code, "%.*s", (int)strcspn(line + 1, "]"), line + 1);
        }
        else if (line[0] != '\0' && productCount > 0 && products[productCount - 1].lineCount < MAX_LINES)
        {
            Product *product = &products[productCount - 1];
            strcpy(product->lines[product->lineCount++], line);
        }
    }

    fclose(file);
}

static int SaveStore(void)
{
    FILE *file = fopen(StorePath(), "w");
    if (file == NULL)
    {
        return ERROR_INVALID_PARAMETER;
    }

    for (int i = 0; i < productCount; i++)
    {
        fprintf(file, "[%s]\n", products[i].code);
        for (int j = 0; j < products[i].lineCount; j++)
        {
            fprintf(file, "%s\n", products[i].lines[j]);
        }
    }

    fclose(file);
    return ERROR_SUCCESS;
}

/* UTF-16 in, UTF-8 out (characters of the Basic Multilingual Plane). */
static void FromUtf16(const uint16_t *source, char *target, size_t size)
{
    size_t used = 0;
    for (; source != NULL && *source != 0 && used + 4 < size; source++)
    {
        uint16_t c = *source;
        if (c < 0x80)
        {
            target[used++] = (char)c;
        }
        else if (c < 0x800)
        {
            target[used++] = (char)(0xC0 | (c >> 6));
            target[used++] = (char)(0x80 | (c & 0x3F));
        }
        else
        {
            target[used++] = (char)(0xE0 | (c >> 12));
            target[used++] = (char)(0x80 | ((c >> 6) & 0x3F));
            target[used++] = (char)(0x80 | (c & 0x3F));
        }
    }

    target[used] = '\0';
}

/* UTF-8 in, UTF-16 out; returns the UTF-16 length, writing at most capacity-1 characters. */
static size_t ToUtf16(const char *source, uint16_t *target, size_t capacity)
{
    size_t length = 0;
    const unsigned char *s = (const unsigned char *)source;
    while (*s != 0)
    {
        uint16_t c;
        if (*s < 0x80)
        {
            c = *s++;
        }
        else if ((*s & 0xE0) == 0xC0 && s[1] != 0)
        {
            c = (uint16_t)(((s[0] & 0x1F) << 6) | (s[1] & 0x3F));
            s += 2;
        }
        else if (s[1] != 0 && s[2] != 0)
        {
            c = (uint16_t)(((s[0] & 0x0F) << 12) | ((s[1] & 0x3F) << 6) | (s[2] & 0x3F));
            s += 3;
        }
        else
        {
            break;
        }

        if (target != NULL && length + 1 < capacity)
        {
            target[length] = c;
        }

        length++;
    }

    if (target != NULL && capacity > 0)
    {
        target[length < capacity ? length : capacity - 1] = 0;
    }

    return length;
}

static Product *FindProduct(const uint16_t *code)
{
    char text[LINE_CHARS];
    FromUtf16(code, text, sizeof text);
    LoadStore();
    for (int i = 0; i < productCount; i++)
    {
        if (strcasecmp(products[i].code, text) == 0)
        {
            return &products[i];
        }
    }

    return NULL;
}

/* Returns the value of the index-th line named name, or NULL. */
static const char *GetLine(const Product *product, const char *name, unsigned index)
{
    size_t nameLength = strlen(name);
    for (int j = 0; j < product->lineCount; j++)
    {
        const char *line = product->lines[j];
        if (strncasecmp(line, name, nameLength) == 0 && line[nameLength] == '=' && index-- == 0)
        {
            return line + nameLength + 1;
        }
    }

    return NULL;
}

static int CopyOut(const char *value, uint16_t *buffer)
{
    ToUtf16(value, buffer, GUID_CHARS);
    return ERROR_SUCCESS;
}

int MsiEnumFeatures(const uint16_t *product, uint32_t index, uint16_t *featureBuffer, uint16_t *parentBuffer)
{
    Product *found = FindProduct(product);
    if (found == NULL)
    {
        return ERROR_UNKNOWN_PRODUCT;
    }

    const char *feature = GetLine(found, "Feature", index);
    if (feature == NULL)
    {
        return ERROR_NO_MORE_ITEMS;
    }

    if (parentBuffer != NULL)
    {
        parentBuffer[0] = 0;
    }

    return CopyOut(feature, featureBuffer);
}

int MsiConfigureProduct(const uint16_t *product, int installLevel, int installState)
{
    Product *found = FindProduct(product);
    (void)installLevel;
    if (found == NULL)
    {
        return ERROR_UNKNOWN_PRODUCT;
    }

    if (installState != INSTALLSTATE_ABSENT)
    {
        return ERROR_INVALID_PARAMETER;
    }

    int index = (int)(found - products);
    memmove(&products[index], &products[index + 1], (size_t)(productCount - index - 1) * sizeof(Product));
    productCount--;
    return SaveStore();
}

int MsiEnumRelatedProducts(const uint16_t *upgradeCode, int reserved, uint32_t index, uint16_t *productBuffer)
{
    char code[LINE_CHARS];
    (void)reserved;
    FromUtf16(upgradeCode, code, sizeof code);
    LoadStore();
    for (int i = 0; i < productCount; i++)
    {
        const char *value = GetLine(&products[i], "UpgradeCode", 0);
        if (value != NULL && strcasecmp(value, code) == 0 && index-- == 0)
        {
            return CopyOut(products[i].code, productBuffer);
        }
    }

    return ERROR_NO_MORE_ITEMS;
}

int MsiGetProductInfo(const uint16_t *product, const uint16_t *attribute, uint16_t *buffer, uint32_t *bufferSize)
{
    char name[LINE_CHARS];
    Product *found = FindProduct(product);
    if (found == NULL)
    {
        return ERROR_UNKNOWN_PRODUCT;
    }

    FromUtf16(attribute, name, sizeof name);
    const char *value = GetLine(found, name, 0);
    if (value == NULL)
    {
        return ERROR_UNKNOWN_PROPERTY;
    }

    size_t length = ToUtf16(value, buffer, *bufferSize);
    int result = length < *bufferSize ? ERROR_SUCCESS : ERROR_MORE_DATA;
    *bufferSize = (uint32_t)length;
    return result;
}

int MsiQueryProductState(const uint16_t *product)
{
    Product *found = FindProduct(product);
    const char *state = found != NULL ? GetLine(found, "State", 0) : NULL;
    return state != NULL ? atoi(state) : INSTALLSTATE_UNKNOWN;
}

int MsiEnumComponents(uint32_t index, uint16_t *componentBuffer)
{
    LoadStore();
    for (int i = 0; i < productCount; i++)
    {
        const char *component;
        for (unsigned j = 0; (component = GetLine(&products[i], "Component", j)) != NULL; j++)
        {
            int seenBefore = 0;
            for (int k = 0; k < i && !seenBefore; k++)
            {
                const char *other;
                for (unsigned m = 0; (other = GetLine(&products[k], "Component", m)) != NULL; m++)
                {
                    seenBefore |= strcasecmp(other, component) == 0;
                }
            }

            if (!seenBefore && index-- == 0)
            {
                return CopyOut(component, componentBuffer);
            }
        }
    }

    return ERROR_NO_MORE_ITEMS;
}

int MsiEnumClients(const uint16_t *component, uint32_t index, uint16_t *productBuffer)
{
    char code[LINE_CHARS];
    int known = 0;
    FromUtf16(component, code, sizeof code);
    LoadStore();
    for (int i = 0; i < productCount; i++)
    {
        const char *value;
        for (unsigned j = 0; (value = GetLine(&products[i], "Component", j)) != NULL; j++)
        {
            if (strcasecmp(value, code) == 0)
            {
                known = 1;
                if (index-- == 0)
                {
                    return CopyOut(products[i].code, productBuffer);
                }

                break;
            }
        }
    }

    return known ? ERROR_NO_MORE_ITEMS : ERROR_UNKNOWN_COMPONENT;
}

int MsiSetInternalUI(int level, void *window)
{
    int previous = uiLevel;
    (void)window;
    uiLevel = level;
    return previous;
}
