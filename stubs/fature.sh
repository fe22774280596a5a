#!/bin/sh
# Stand-in for the billing executable (fature.exe, a host program of the ERP): prints the arguments it
# got and exits 1, which FatureExecService reads as success. It changes no row.
echo "fature stand-in: $*"
exit 1
