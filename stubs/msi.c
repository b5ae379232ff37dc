/* Stand-in for msi.dll, the Windows Installer API: the two functions that Setup.exe calls.
   The installed products are read from the file named by MSI_PRODUCTS, one
   "{product-code} version" a line; without the variable or the file nothing is installed.
   Built into libmsi.so, which Mono loads for DllImport( "msi.dll" ). */
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <stdint.h>

#define INSTALLSTATE_UNKNOWN -1
#define INSTALLSTATE_DEFAULT 5
#define ERROR_MORE_DATA 234
#define ERROR_UNKNOWN_PRODUCT 1605

/* Looks the UTF-16 product code up in MSI_PRODUCTS; on success its version is in version. */
static int FindProduct( const uint16_t *productCode, char version[256] )
{
    char code[256], line[512], listedCode[256];
    const char *path = getenv( "MSI_PRODUCTS" );
    FILE *file;
    int found = 0;
    size_t i;

    for ( i = 0; productCode[i] != 0 && i < sizeof(code) - 1; i++ )
        code[i] = (char) productCode[i];
    code[i] = 0;

    if ( path == NULL || ( file = fopen( path, "r" ) ) == NULL )
        return 0;

    while ( !found && fgets( line, sizeof(line), file ) != NULL )
    {
        found = sscanf( line, "%255s %255s", listedCode, version ) == 2 &&
                strcmp( listedCode, code ) == 0;
    }

    fclose( file );
    return found;
}

int MsiQueryProductState( const uint16_t *productCode )
{
    char version[256];
    return FindProduct( productCode, version ) ? INSTALLSTATE_DEFAULT : INSTALLSTATE_UNKNOWN;
}

/* Answers the product's version, whatever property is asked: Setup.exe asks only VersionString. */
int MsiGetProductInfoEx( const uint16_t *productCode, const uint16_t *userSid, int context,
                         const uint16_t *property, uint16_t *value, int *length )
{
    char version[256];
    int size = *length;
    int i;

    if ( !FindProduct( productCode, version ) )
        return ERROR_UNKNOWN_PRODUCT;

    *length = (int) strlen( version );
    if ( *length >= size )
        return ERROR_MORE_DATA;

    for ( i = 0; i <= *length; i++ )
        value[i] = (uint16_t) version[i];
    return 0;
}
