#!/bin/sh
# Executável de faturamento dos testes: escreve os argumentos e mais de um pipe cheio no stderr e sai
# com 0, que FatureExecService lê como falha.
echo "$*" >&2
head -c 200000 /dev/zero | tr '\0' '.' >&2
exit 0
