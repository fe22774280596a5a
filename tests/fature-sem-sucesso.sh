#!/bin/sh
# Executável de faturamento dos testes: escreve os argumentos no stderr e sai com 0, que
# FatureExecService lê como falha.
echo "$*" >&2
exit 0
