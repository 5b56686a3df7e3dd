-- MideRio MES 데이터베이스: App.config 의 연결 문자열이 가리키는 DB, 계정, user 테이블
SET NAMES utf8mb4;
CREATE DATABASE IF NOT EXISTS mes CHARACTER SET utf8mb4 COLLATE utf8mb4_general_ci;

CREATE USER IF NOT EXISTS 'mes'@'localhost' IDENTIFIED BY 'mes';
CREATE USER IF NOT EXISTS 'mes'@'127.0.0.1' IDENTIFIED BY 'mes';
GRANT ALL PRIVILEGES ON mes.* TO 'mes'@'localhost';
GRANT ALL PRIVILEGES ON mes.* TO 'mes'@'127.0.0.1';

USE mes;

CREATE TABLE IF NOT EXISTS user (
    id         VARCHAR(50)  NOT NULL,
    pw         VARCHAR(100) NOT NULL,                -- Base64(SHA-256(비밀번호))
    name       VARCHAR(50)  NOT NULL DEFAULT '',
    team       VARCHAR(50)  NOT NULL DEFAULT '',
    email      VARCHAR(100) NULL,
    phone      VARCHAR(30)  NULL,
    level      VARCHAR(10)  NOT NULL DEFAULT '작업자', -- 작업자 / 관리자 / 시스템
    isvalid    VARCHAR(10)  NOT NULL DEFAULT '사용',   -- 사용 / 미사용
    createtime DATETIME     NOT NULL DEFAULT CURRENT_TIMESTAMP,
    logintime  DATETIME     NULL,
    PRIMARY KEY (id)
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4;

-- 시스템 사용자 admin (비밀번호 admin)
INSERT IGNORE INTO user (id, pw, name, team, level, isvalid)
VALUES ('admin', 'jGl25bVBBBW96Qi9Te4V37Fnqchz/Eu4qB9vKrRIqRg=', '관리자', '전산팀', '시스템', '사용');
