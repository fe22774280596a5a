-- Tabelas usadas pelos workers (nfs_ws, nfs_ws_ilog, lwl, zalrarel, cnt)
CREATE TABLE nfs_ws (
    nfs_ws_id INT NOT NULL PRIMARY KEY,
    nfs_ws_nfs_numero INT NOT NULL DEFAULT 0,
    nfs_ws_nfs_tipo NVARCHAR(10) NOT NULL DEFAULT '',
    nfs_ws_nfs_serie NVARCHAR(10) NOT NULL DEFAULT '',
    nfs_ws_status NVARCHAR(30) NOT NULL DEFAULT '',
    nfs_ws_data_alteracao DATETIME2 NULL,
    nfs_ws_xml NVARCHAR(MAX) NOT NULL DEFAULT '',
    nfs_ws_comunicar_convenio NVARCHAR(1) NOT NULL DEFAULT '',
    nfs_ws_id_pai INT NULL,
    nfs_ws_tipo_guia NVARCHAR(30) NOT NULL DEFAULT '',
    nfs_ws_url_envio_lote NVARCHAR(500) NOT NULL DEFAULT '',
    nfs_ws_url_solic_stat_protoc NVARCHAR(500) NOT NULL DEFAULT '',
    nfs_ws_etapa_processo NVARCHAR(50) NOT NULL DEFAULT '',
    nfs_ws_data_exec_solic_status DATETIME2 NULL,
    nfs_ws_lwl_id INT NULL
);

CREATE TABLE nfs_ws_ilog (
    nfs_ws_ilog_id INT NOT NULL PRIMARY KEY,
    nfs_ws_ilog_nfs_ws_id INT NOT NULL,
    nfs_ws_ilog_data_cadastro DATETIME2 NOT NULL,
    nfs_ws_ilog_texto NVARCHAR(MAX) NOT NULL DEFAULT '',
    nfs_ws_ilog_numero_guia NVARCHAR(50) NOT NULL DEFAULT '',
    nfs_ws_ilog_numero_lote NVARCHAR(50) NOT NULL DEFAULT '',
    nfs_ws_ilog_origem NVARCHAR(50) NOT NULL DEFAULT '',
    nfs_ws_ilog_cod_glosa NVARCHAR(50) NOT NULL DEFAULT '',
    nfs_ws_ilog_motivo_glosa NVARCHAR(500) NOT NULL DEFAULT '',
    nfs_ws_ilog_numero_protocolo NVARCHAR(50) NOT NULL DEFAULT ''
);

CREATE TABLE lwl (
    lwl_id INT NOT NULL PRIMARY KEY,
    lwl_dthr DATETIME2 NOT NULL,
    lwl_usr_login NVARCHAR(50) NOT NULL DEFAULT '',
    lwl_gr_ses_id INT NOT NULL DEFAULT 0,
    lwl_url NVARCHAR(500) NOT NULL DEFAULT '',
    lwl_method NVARCHAR(100) NOT NULL DEFAULT '',
    lwl_zalrarel_id_envio INT NOT NULL DEFAULT 0,
    lwl_zalrarel_id_retorno INT NOT NULL DEFAULT 0,
    lwl_b2b_padrao NVARCHAR(50) NOT NULL DEFAULT '',
    lwl_msg NVARCHAR(MAX) NOT NULL DEFAULT '',
    lwl_versao NVARCHAR(20) NOT NULL DEFAULT '',
    lwl_status NVARCHAR(10) NOT NULL DEFAULT ''
);

CREATE TABLE zalrarel (
    ZALRAREL_ID INT NOT NULL PRIMARY KEY,
    ZALRAREL_DESCRICAO NVARCHAR(200) NOT NULL DEFAULT '',
    ZALRAREL_XML NVARCHAR(MAX) NOT NULL DEFAULT ''
);

CREATE TABLE cnt (
    CNT_TIPO NVARCHAR(30) NOT NULL,
    CNT_SERIE SMALLINT NOT NULL,
    CNT_NUM INT NULL,
    PRIMARY KEY (CNT_TIPO, CNT_SERIE)
);
